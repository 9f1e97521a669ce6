/// <summary>
/// Status string constants; NotActive evaluates to "Not Active".
/// </summary>
public static class ConstValues
{
    public const string Expired = nameof(Expired);
    public const string IsActive = nameof(IsActive);
    public const string Active = nameof(Active);
    public const string NotActive = "Not " + Active;
}
