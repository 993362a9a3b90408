namespace Zenvibex.Charging.Gui.Common
{
    /// <summary>
    /// Names of presenter screens that screens open by name.
    /// </summary>
    public static class GuiTransId
    {
        public const string Duo_Login = nameof(Duo_Login);
        public const string Duo_ConnectorStatus = nameof(Duo_ConnectorStatus);
        public const string Duo_ConnectorError = nameof(Duo_ConnectorError);
        public const string LanguageScreenController = nameof(LanguageScreenController);
        public const string Payment_LocalOrRemote = nameof(Payment_LocalOrRemote);
    }
}
