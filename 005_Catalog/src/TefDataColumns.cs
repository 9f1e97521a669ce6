/// <summary>
/// Client grid column names of the TEF configurations list (the SettingsTefDataDto fields it sorts by).
/// </summary>
public static class TefDataColumns
{
    public static class FromClient
    {
        public const string Name = "Name";
        public const string IsDefault = "IsDefault";
        public const string Language = "Language";
        public const string LoginMode = "LoginMode";
    }
}
