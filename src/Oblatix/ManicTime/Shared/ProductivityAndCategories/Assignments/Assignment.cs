namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Assignments;

public enum AssignmentScopeType
{
    User
}

/// <summary>
/// As a record, it is equal to another scope with the same Type and Id.
/// </summary>
public record AssignmentScope(AssignmentScopeType Type, string Id);

public record Assignment(AssignmentScope Scope);
