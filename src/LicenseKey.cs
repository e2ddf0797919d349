/// <summary>
/// Represents a license key as a kind plus two trimmed text parts, and converts between that form
/// and text. Parse reads stored text: blank text gives null, one fixed text gives a Free key with
/// no parts, and any other text is split into a Standard key. FormatKey goes the other way.
/// Equality, hashing, ToString, Clone and Deconstruct follow the same field-by-field pattern as
/// LicenseDetails, based on RuntimeType, kind and both parts.
/// </summary>
internal class LicenseKey : System.IEquatable<LicenseKey> {
    private readonly LicenseKeyType keyType;
    private readonly string firstPart;
    private readonly string secondPart;
    public LicenseKey(LicenseKeyType keyType, string firstPart, string secondPart) {
        this.keyType = keyType;
        // Trimming here makes "  AB " and "AB" produce equal keys and equal hashes; a null part
        // stays null rather than becoming empty.
        this.firstPart = (firstPart == null ? 0 : 1) != 0 ? firstPart.Trim() : null;
        this.secondPart = (secondPart == null ? 0 : 1) != 0 ? secondPart.Trim() : null;
    }
    protected virtual System.Type RuntimeType {
        get {
            return typeof(LicenseKey);
        }
    }
    public LicenseKeyType KeyType {
        get {
            return keyType;
        }
        init {
            keyType = value;
        }
    }
    /// <summary>
    /// FirstPart and SecondPart have no init accessor, so after construction they are set only
    /// through the copy constructor.
    /// </summary>
    public string FirstPart {
        get {
            return firstPart;
        }
    }
    public string SecondPart {
        get {
            return secondPart;
        }
    }
    /// <summary>
    /// Other names of KeyType and SecondPart.
    /// </summary>
    public LicenseKeyType Kind {
        get {
            return KeyType;
        }
    }
    public string Value {
        get {
            return SecondPart;
        }
    }
    /// <summary>
    /// Always yields a Standard key; the parts are still trimmed by the constructor.
    /// </summary>
    public static LicenseKey Create(string firstPart, string secondPart) {
        return new LicenseKey(LicenseKeyType.Standard, firstPart, secondPart);
    }
    public string FormatKey() {
        // A Free key ignores its parts and formats to one fixed text.
        if (KeyType == LicenseKeyType.Free) {
            return LocalizedText.ywn(33682);
        }
        if (KeyType == LicenseKeyType.Standard) {
            // A Standard key formats only when both parts are non-empty, joining them with a fixed
            // separator text, so parts "AB" and "CD" give "AB", separator, "CD". A missing part,
            // or any kind other than Free or Standard, yields an empty string.
            if ((!string.IsNullOrEmpty(FirstPart) ? 0 : 1) == 0) {
                if ((!string.IsNullOrEmpty(SecondPart) ? 0 : 1) == 0) {
                    return FirstPart + LocalizedText.ywn(33688) + SecondPart;
                }
            }
        }
        return string.Empty;
    }
    public static LicenseKey Parse(string text) {
        int isBlank;
        // The flag is 0 for blank input, so null, empty or whitespace-only text returns null
        // instead of a key.
        if (string.IsNullOrWhiteSpace(text)) {
            isBlank = 0;
        } else {
            isBlank = 1;
        }
        if (isBlank == 0) {
            return null;
        }
        int isFree;
        // This match is exact and ordinal on the untrimmed text, so surrounding spaces send the
        // input on to splitting instead.
        if (text == LocalizedText.ywn(33690)) {
            isFree = 0;
        } else {
            isFree = 1;
        }
        if (isFree == 0) {
            return new LicenseKey(LicenseKeyType.Free, (string)null, (string)null);
        }
        // Empty entries are kept. The elements at indices StateMaskHelper.ywt(0) and ywt(2) become
        // the two parts and any others are ignored, so the text must split into enough pieces for
        // both indices or the array access throws IndexOutOfRangeException.
        string[] parts = text.Split(LocalizedText.ywn(33760), System.StringSplitOptions.None);
        return new LicenseKey(LicenseKeyType.Standard, parts[StateMaskHelper.ywt(0)], parts[StateMaskHelper.ywt(2)]);
    }
    public override string ToString() {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(LocalizedText.ywn(33762));
        builder.Append(LocalizedText.ywn(33766));
        // Uses the same layout as LicenseDetails.ToString: fixed opening text, the members, an
        // optional character when AppendMembers returns true, then a closing character.
        if (AppendMembers(builder)) {
            builder.Append((char)StateMaskHelper.ywt(3));
        }
        builder.Append((char)StateMaskHelper.ywt(4));
        return builder.ToString();
    }
    protected virtual bool AppendMembers(System.Text.StringBuilder builder) {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(LocalizedText.ywn(33779));
        builder.Append(KeyType.ToString());
        builder.Append(LocalizedText.ywn(33789));
        // Null parts, as on Free keys, append nothing, because StringBuilder skips a null object.
        builder.Append((object)FirstPart);
        builder.Append(LocalizedText.ywn(33733));
        builder.Append((object)SecondPart);
        return StateMaskHelper.ywt(2) != 0;
    }
    public static bool operator !=(LicenseKey left, LicenseKey right) {
        // The result comes from == by comparing its outcome with StateMaskHelper.ywt(0), which
        // keeps both operators in step.
        return (left == right ? 1 : 0) == StateMaskHelper.ywt(0);
    }
    public static bool operator ==(LicenseKey left, LicenseKey right) {
        // Two nulls or the same instance take the reference-equal branch; a null left with a
        // non-null right never calls Equals.
        if ((object)left != (object)right) {
            int leftIsNull;
            if ((object)left != null) {
                leftIsNull = 0;
            } else {
                leftIsNull = 1;
            }
            if (leftIsNull == 0) {
                return left.Equals(right);
            }
            return StateMaskHelper.ywt(0) != 0;
        }
        return StateMaskHelper.ywt(2) != 0;
    }
    public override int GetHashCode() {
        // Folds the type, the kind and then both parts, using StateMaskHelper.ywt(5) as the
        // multiplier; null parts contribute 0.
        return ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<LicenseKeyType>.Default.GetHashCode(keyType)) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(firstPart)) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(secondPart);
    }
    public override bool Equals(object obj) {
        // An object that is not a LicenseKey becomes null through as.
        return Equals(obj as LicenseKey);
    }
    public virtual bool Equals(LicenseKey other) {
        if ((object)this != (object)other) {
            int otherIsNull;
            if ((object)other != null) {
                otherIsNull = 0;
            } else {
                otherIsNull = 1;
            }
            if (otherIsNull == 0) {
                int typeDiffers;
                // Compares in order: type, kind, first part, second part. Parts compare ordinally
                // and case-sensitively after trimming, so the Free key from Parse equals Empty,
                // because both have kind Free and null parts.
                if (RuntimeType == other.RuntimeType) {
                    typeDiffers = 0;
                } else {
                    typeDiffers = 1;
                }
                if (typeDiffers == 0) {
                    int keyTypeDiffers;
                    if (System.Collections.Generic.EqualityComparer<LicenseKeyType>.Default.Equals(keyType, other.keyType)) {
                        keyTypeDiffers = 0;
                    } else {
                        keyTypeDiffers = 1;
                    }
                    if (keyTypeDiffers == 0) {
                        int firstPartDiffers;
                        if (System.Collections.Generic.EqualityComparer<string>.Default.Equals(firstPart, other.firstPart)) {
                            firstPartDiffers = 0;
                        } else {
                            firstPartDiffers = 1;
                        }
                        if (firstPartDiffers == 0) {
                            return System.Collections.Generic.EqualityComparer<string>.Default.Equals(secondPart, other.secondPart);
                        }
                    }
                }
            }
            return StateMaskHelper.ywt(0) != 0;
        }
        return StateMaskHelper.ywt(2) != 0;
    }
    public virtual LicenseKey Clone() {
        return new LicenseKey(this);
    }
    protected LicenseKey(LicenseKey original) {
        // Copies the parts without trimming them again; every instance's parts were already
        // trimmed when first built by the public constructor.
        keyType = original.keyType;
        firstPart = original.firstPart;
        secondPart = original.secondPart;
    }
    public void Deconstruct(out LicenseKeyType keyType, out string firstPart, out string secondPart) {
        keyType = KeyType;
        firstPart = FirstPart;
        secondPart = SecondPart;
    }
    /// <summary>
    /// A shared Free key with null parts; it formats to the Free text and equals any other Free key
    /// with null parts.
    /// </summary>
    public static readonly LicenseKey Empty = new LicenseKey(LicenseKeyType.Free, (string)null, (string)null);
}
