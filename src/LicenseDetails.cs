/// <summary>
/// Holds one immutable license record: whether it is licensed, an optional expiry date, an optional
/// user limit and the holder name, set by the constructor or by init accessors. Equality, hashing
/// and text output all work field by field. Equality and hashing also check RuntimeType first, so
/// two instances are equal only when RuntimeType and all four fields match. ToString places the
/// text written by AppendMembers between fixed pieces. Clone and Deconstruct copy or expose the
/// same four values.
/// </summary>
internal class LicenseDetails : System.IEquatable<LicenseDetails> {
    private readonly bool isLicensed;
    private readonly System.Nullable<System.DateOnly> expiryDate;
    private readonly System.Nullable<int> maxUsers;
    private readonly string holderName;
    public LicenseDetails(bool isLicensed, System.Nullable<System.DateOnly> expiryDate, System.Nullable<int> maxUsers, string holderName) {
        this.isLicensed = isLicensed;
        this.expiryDate = expiryDate;
        this.maxUsers = maxUsers;
        this.holderName = holderName;
    }
    /// <summary>
    /// RuntimeType feeds both Equals and GetHashCode, so a derived type that overrides it never
    /// equals a base instance, even when every field matches.
    /// </summary>
    protected virtual System.Type RuntimeType {
        get {
            return typeof(LicenseDetails);
        }
    }
    public bool IsLicensed {
        get {
            return isLicensed;
        }
        // Init accessors may write the readonly backing fields, so an object initializer can
        // replace values given to the constructor; after initialization no setter exists.
        init {
            isLicensed = value;
        }
    }
    public System.Nullable<System.DateOnly> ExpiryDate {
        get {
            return expiryDate;
        }
        init {
            expiryDate = value;
        }
    }
    public System.Nullable<int> MaxUsers {
        get {
            return maxUsers;
        }
        init {
            maxUsers = value;
        }
    }
    public string HolderName {
        get {
            return holderName;
        }
        init {
            holderName = value;
        }
    }
    public override string ToString() {
        // The output is two fixed text pieces, then the members, then a character from
        // StateMaskHelper.ywt(3) only when AppendMembers returns true, then a closing character
        // from StateMaskHelper.ywt(4).
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        builder.Append(LocalizedText.ywn(35201));
        builder.Append(LocalizedText.ywn(35205));
        if (AppendMembers(builder)) {
            builder.Append((char)StateMaskHelper.ywt(3));
        }
        builder.Append((char)StateMaskHelper.ywt(4));
        return builder.ToString();
    }
    protected virtual bool AppendMembers(System.Text.StringBuilder builder) {
        // Throws InsufficientExecutionStackException when the stack is nearly used up, rather than
        // overflowing if member text recursion runs deep.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append(LocalizedText.ywn(35217));
        builder.Append(IsLicensed.ToString());
        builder.Append(LocalizedText.ywn(35231));
        // A null ExpiryDate or MaxUsers prints as empty text, because Nullable ToString returns an
        // empty string when there is no value; a null HolderName appends nothing.
        builder.Append(ExpiryDate.ToString());
        builder.Append(LocalizedText.ywn(33713));
        builder.Append(MaxUsers.ToString());
        builder.Append(LocalizedText.ywn(33669));
        builder.Append((object)HolderName);
        // This return value decides whether ToString appends its extra character.
        return StateMaskHelper.ywt(2) != 0;
    }
    public static bool operator !=(LicenseDetails left, LicenseDetails right) {
        // The result comes from == by comparing its 0-or-1 outcome with StateMaskHelper.ywt(0), so
        // any change to == carries over here.
        return (left == right ? 1 : 0) == StateMaskHelper.ywt(0);
    }
    public static bool operator ==(LicenseDetails left, LicenseDetails right) {
        // Reference-equal operands, including two nulls, take the final branch. A null left with a
        // non-null right returns the ywt(0) result without calling Equals, so a null left is never
        // dereferenced.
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
        // Folds the type hash and then each field, in the same order Equals checks them,
        // multiplying the running value by StateMaskHelper.ywt(5) before adding the next. Null
        // strings and empty nullables hash to 0 through the default comparers, so equal fields
        // always give equal hashes.
        return (((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(RuntimeType) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(isLicensed)) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<System.Nullable<System.DateOnly>>.Default.GetHashCode(expiryDate)) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<System.Nullable<int>>.Default.GetHashCode(maxUsers)) * StateMaskHelper.ywt(5) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(holderName);
    }
    public override bool Equals(object obj) {
        // An argument that is not a LicenseDetails becomes null through as, so it follows the
        // null-other path.
        return Equals(obj as LicenseDetails);
    }
    public virtual bool Equals(LicenseDetails other) {
        if ((object)this != (object)other) {
            int otherIsNull;
            if ((object)other != null) {
                otherIsNull = 0;
            } else {
                otherIsNull = 1;
            }
            if (otherIsNull == 0) {
                int typeDiffers;
                // Checks run in order: type, licensed flag, expiry, user limit, holder. The first
                // mismatch falls through to the ywt(0) result. Holder names compare ordinally and
                // case-sensitively, and two nulls count as equal.
                if (RuntimeType == other.RuntimeType) {
                    typeDiffers = 0;
                } else {
                    typeDiffers = 1;
                }
                if (typeDiffers == 0) {
                    int licensedDiffers;
                    if (System.Collections.Generic.EqualityComparer<bool>.Default.Equals(isLicensed, other.isLicensed)) {
                        licensedDiffers = 0;
                    } else {
                        licensedDiffers = 1;
                    }
                    if (licensedDiffers == 0) {
                        int expiryDiffers;
                        if (System.Collections.Generic.EqualityComparer<System.Nullable<System.DateOnly>>.Default.Equals(expiryDate, other.expiryDate)) {
                            expiryDiffers = 0;
                        } else {
                            expiryDiffers = 1;
                        }
                        if (expiryDiffers == 0) {
                            int maxUsersDiffers;
                            if (System.Collections.Generic.EqualityComparer<System.Nullable<int>>.Default.Equals(maxUsers, other.maxUsers)) {
                                maxUsersDiffers = 0;
                            } else {
                                maxUsersDiffers = 1;
                            }
                            if (maxUsersDiffers == 0) {
                                return System.Collections.Generic.EqualityComparer<string>.Default.Equals(holderName, other.holderName);
                            }
                        }
                    }
                }
            }
            return StateMaskHelper.ywt(0) != 0;
        }
        return StateMaskHelper.ywt(2) != 0;
    }
    public virtual LicenseDetails Clone() {
        return new LicenseDetails(this);
    }
    protected LicenseDetails(LicenseDetails original) {
        // Copies the four fields directly without going through the public constructor; the holder
        // name reference is shared with the original.
        isLicensed = original.isLicensed;
        expiryDate = original.expiryDate;
        maxUsers = original.maxUsers;
        holderName = original.holderName;
    }
    /// <summary>
    /// Lets a caller write var (licensed, expiry, users, holder) = details; the values come out in
    /// constructor order.
    /// </summary>
    public void Deconstruct(out bool isLicensed, out System.Nullable<System.DateOnly> expiryDate, out System.Nullable<int> maxUsers, out string holderName) {
        isLicensed = IsLicensed;
        expiryDate = ExpiryDate;
        maxUsers = MaxUsers;
        holderName = HolderName;
    }
}
