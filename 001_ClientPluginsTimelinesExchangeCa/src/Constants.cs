namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class Constants
    {
        /// <summary>
        /// The timeline properties that hold the legacy web service's user name and stored password.
        /// </summary>
        public const string Exchange365PropertyUserName = "UserName";
        public const string Exchange365PropertyPassword = "Password";
    }
}
