namespace Obnovel.Libraries.Utility.Business
{
    /// <summary>
    /// Where and how EmailManager sends: the SMTP host, the mode ("REMOTE" or "EWS" add the
    /// credentials) and the icon files that the signature links.
    /// </summary>
    public class EmailComposerConfiguration
    {
        public string SmtpServer { get; set; }
        public string EmailMode { get; set; }
        public string SmtpServerUser { get; set; }
        public string SmtpServerPwd { get; set; }
        public string ObnovelIconFilePath { get; set; }
        public string FacebookIconFilePath { get; set; }
        public string InstagramIconFilePath { get; set; }
        public string LinkedInIconFilePath { get; set; }
        public string YoutubeIconFilePath { get; set; }
    }
}
