/*
 * Builds one multipart email, sends it over SMTP, and checks address syntax. SendEmail wraps the
 * caller's HTML and an optional signature in a full HTML page with an embedded style sheet. That
 * page goes into an HTML alternate view next to the plain text body. The method then fills in the
 * sender, CC, BCC, attachments and recipients, and sends through an SmtpClient set up from
 * EmailComposerConfiguration. When the signature is on, the view also carries five inline JPEG
 * images whose content IDs must match the cid: references in the signature markup.
 */
using Obnovel.Libraries.Utility.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

namespace Obnovel.Libraries.Utility.Business
{
    /// <summary>
    /// Keeps no fields: each send creates and disposes its own MailMessage and SmtpClient, so one
    /// instance can serve repeated calls.
    /// </summary>
    public class EmailManager : IEmailManager
    {        
        /// <summary>
        /// Runs synchronously and returns only after the send completes or throws. A null
        /// i_fromName falls back to a fixed display name, but an empty one does not. CC and BCC
        /// each take a single address and are skipped when null or lacking an @. Text that has an @
        /// but is not a valid address makes MailAddress throw FormatException. i_to is enumerated
        /// without a null check.
        /// </summary>
        public void SendEmail(string i_from, string i_fromName,  IEnumerable<string> i_to, string i_subject, string i_cc, string i_bcc, string i_plainText, string i_htmlText, string i_footer, EmailComposerConfiguration i_configuration, IEnumerable<LinkedResource> i_linkedResources, IEnumerable<Attachment> i_attachments, bool i_applySignature = true)
        {
            // Disposing the message also disposes its alternate views, their linked resources and
            // its attachments, so objects passed in i_linkedResources or i_attachments are spent
            // after this call.
            using var message = new MailMessage();
            // The signature is a composite format string with {0} as the footer slot. Any other
            // literal brace added to its markup makes string.Format throw FormatException, and a
            // null footer formats as empty text. With i_applySignature false the signature is
            // empty and GetAlternateView adds no icons.
            string signature = i_applySignature ? string.Format(GetDefaultSignature(), i_footer) : "";            
            // A null i_htmlText concatenates as empty, leaving only the signature inside the page
            // body.
            string htmldoc = GetHtmlDocument(i_htmlText, signature);

            //************************************************
            // MESSAGE BODY
            //************************************************
            message.Body = i_plainText;
            // The HTML page gets its own text/html view so that its cid: references resolve
            // against resources linked to that same view; Body keeps the plain text.
            message.AlternateViews.Add(GetAlternateView(htmldoc, i_configuration, i_linkedResources, i_applySignature));
            message.BodyEncoding = Encoding.UTF8;
            message.IsBodyHtml = true;

            //************************************************
            // SUBJECT
            //************************************************
            message.Subject = i_subject;

            //************************************************
            // FROM
            //************************************************
            message.From = new System.Net.Mail.MailAddress(i_from, i_fromName ?? "Obnovel Data Bank");

            //************************************************
            // CC
            //************************************************
            if (i_cc != null && i_cc.Contains("@"))
                message.CC.Add(new System.Net.Mail.MailAddress(i_cc));

            //************************************************
            // BCC
            //************************************************
            if (i_bcc != null && i_bcc.Contains("@"))
                message.Bcc.Add(new System.Net.Mail.MailAddress(i_bcc));

            //************************************************
            // ATTACHMENTS
            //************************************************
            if (i_attachments != null)
            {
                // Attachments keep the order given. A null sequence skips this block, but a null
                // element inside it would make Add throw.
                foreach (Attachment att in i_attachments)
                {
                    message.Attachments.Add(att);
                }
            }

            //************************************************
            // SENDER SMTP
            //************************************************
            using SmtpClient smtp = new SmtpClient(i_configuration.SmtpServer);
            // Modes are compared with case-sensitive ==, so "remote" or "ews" match neither
            // branch. Any other mode, null included, leaves the client with no credentials and its
            // default port.
            if (i_configuration.EmailMode == "REMOTE")
            {
                smtp.Credentials = new NetworkCredential(i_configuration.SmtpServerUser, i_configuration.SmtpServerPwd);
            }
            if (i_configuration.EmailMode == "EWS")
            {
                // Unlike REMOTE, this branch adds a fixed domain to the credentials and forces
                // port 587 with EnableSsl, which SmtpClient applies as STARTTLS.
                smtp.Credentials = new NetworkCredential(i_configuration.SmtpServerUser, i_configuration.SmtpServerPwd, "obnovel");
                smtp.Port = 587;
            smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                smtp.EnableSsl = true;
            }

            message.To.Clear();
            // Each entry must be a single valid address; a malformed one throws FormatException
            // before anything is sent. An empty i_to leaves no To recipients, and Send then
            // refuses the message unless a CC or BCC was set.
            foreach (string to in i_to)
            {
                message.To.Add(new System.Net.Mail.MailAddress(to));
            }
            // Blocks until the server accepts or rejects the message; SMTP and network failures
            // reach the caller as SmtpException, with no retry.
            smtp.Send(message);
        }

        /// <summary>
        /// Returns the signature markup: a bold name line, a logo image, a contact block, a row of
        /// five linked icons, and a final small grey paragraph that receives the footer through
        /// {0}. Every img tag points to a cid: content ID that GetAlternateView must supply under
        /// exactly the same string, or that image shows as broken.
        /// </summary>
        private string GetDefaultSignature()
        {
            return @"<br/><br/>
                    <p class=MsoNormal><b><span lang=EN-US style='font-size:12.0pt;color:#595959;mso-fareast-language:IT'>Obnovel S.r.l. - Societ&agrave; unipersonale<o:p></o:p></span></b></p>" +
                    @"    <br/>
                    <p class=MsoNormal><span style='color:#1F497D;mso-fareast-language:IT'><img width=200 height=20 style='width:2.0833in;height:.2083in' id=""Immagine_x0020_2"" src=""cid:obnovel-icon.jpg@obnovel"" alt=""obnovel""></span></p>" +
                    @"<br/>
                    <p class=MsoNormal><b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'>Phone: </span></b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'> +390100000000</span><br/>
                                       <b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'>Email: </span></b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'><a href=""mailto:info@company.example"">info@company.example</a></span><br/>
                                       <b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'>Web: </span></b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'><a href=""http://www.company-tools.example/"">www.company-tools.example</a></span><br/>
                                       <b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'>Address: </span></b><span lang=EN-GB style='font-size:9.0pt;color:#595959;mso-fareast-language:IT'>Via Esempio 1, 00000, Sample Town (XX), Italy</span><br/></p>
                   <br/><p class=MsoNormal><a href=""https://it-it.facebook.com/ExampleCompany/""><span style='font-size:12.0pt;font-family:Lato;color:#0563C1;mso-fareast-language:IT;text-decoration:none'><img border=0 width=32 height=32 style='width:.3333in;height:.3333in' id=""Immagine_x0020_3"" src=""cid:facebook-icon.jpg@obnovel"" alt=facebook></span></a>&nbsp;
                                       <a href=""https://www.instagram.com/example_official/""><span style='font-size:12.0pt;font-family:Lato;color:#595959;mso-fareast-language:IT;text-decoration:none'><img border=0 width=32 height=32 style='width:.3333in;height:.3333in' id=""Immagine_x0020_5"" src=""cid:instangram-icon.jpg@obnovel"" alt=instagram></span></a>&nbsp;
                                       <a href=""https://it.linkedin.com/company/example-company""><span style='font-size:12.0pt;font-family:Lato;color:#595959;mso-fareast-language:IT;text-decoration:none'><img border=0 width=32 height=32 style='width:.3333in;height:.3333in' id=""Immagine_x0020_6"" src=""cid:linkedin-icon.jpg@obnovel"" alt=linkedin></span></a>&nbsp;
                                       <a href=""https://www.youtube.com/channel/CHANNEL_ID""><span style='font-size:12.0pt;font-family:Lato;color:#595959;mso-fareast-language:IT;text-decoration:none'><img border=0 width=32 height=32 style='width:.3333in;height:.3333in' id=""Immagine_x0020_7"" src=""cid:youtube-icon.jpg@obnovel"" alt=youtube></span></a>&nbsp;</p>
                  <br/>  <p class=MsoNormal><span lang=EN-GB style='font-size:9.0pt;color:#7F7F7F;mso-fareast-language:IT'>{0}</span></p>
                     ";
        }

        /// <summary>
        /// Wraps the body markup in an XHTML transitional page whose head holds the style sheet.
        /// The signature follows the caller's HTML inside the same body element.
        /// </summary>
        private string GetHtmlDocument(string i_htmltext, string i_signature)
        {
            return "<!DOCTYPE HTML PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\"> " +
                "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=iso-8859-1\">" + GetEmailCSS() + "</head> " +
                "<body>" + i_htmltext + i_signature + "</body></html>";
        }

        /// <summary>
        /// Holds class rules default_text, gridstyle and gridstyleheader, which the signature does
        /// not use, plus the font-face and MsoNormal rules its paragraphs do use. The result is
        /// concatenated, not formatted, so its braces are harmless here.
        /// </summary>
        private string GetEmailCSS()
        {
            return @"
                    <style>
                        .default_text
                        {
                            font-family: Verdana,Arial;
                            font-size: 12px;
                            color:#000000;
                            text-align:left;
                        }

                        .gridstyle
                        {
                            border-right: olive 1px solid;
                            border-top: olive 1px solid;
                            border-left: olive 1px solid;
                            border-bottom: olive 1px solid;
                            padding: 0px 2px 0px 2px;
                            font-size: 12px;
                            height: 25px;
                            color: #000000;
    
                        }

                        .gridstyleheader
                        {
                            border-right: olive 1px solid;
                            border-top: olive 1px solid;
                            border-left: olive 1px solid;
                            border-bottom: olive 1px solid;
                            padding: 0px 2px 0px 2px;
                            background-color: lightgrey;
                            color:Black;
                            font-size: 12px;
                            text-decoration: none;
                        }

                        .gridstyleheader a
                        {
                           text-decoration:none; 
                        }

                        @font-face
	                    {
                            font-family:""Cambria Math"";
                            panose - 1:2 4 5 3 5 4 6 3 2 4;
                        }
                        @font-face
	                    {
                            font-family:Calibri;
	                        panose-1:2 15 5 2 2 2 4 3 2 4;
                        }
                        @font-face
                        {
                            font-family:""Segoe UI"";
	                        panose-1:2 11 5 2 4 2 4 2 2 3;
                        }
                        @font-face
	                    {
                            font-family:Lato;
                        }
                        /* Style Definitions */
                        p.MsoNormal, li.MsoNormal, div.MsoNormal
	                    {
                            margin:0cm;
	                        margin-bottom:.0001pt;
	                        font-size:11.0pt;
	                        font-family:""Calibri"",sans-serif;
	                        mso-fareast-language:EN-US;
                        }
                    
                    </style>
                    ";
        }

        /// <summary>
        /// Adds the five fixed icons first when the signature is on, then the caller's resources in
        /// the order given. Caller images need content IDs distinct from the five fixed ones,
        /// matching cid: references in i_htmlText.
        /// </summary>
        private AlternateView GetAlternateView(string i_htmlMessage, EmailComposerConfiguration i_configuration, IEnumerable<LinkedResource> i_linkedResources, bool i_applySignature)
        {
            AlternateView view = AlternateView.CreateAlternateViewFromString(i_htmlMessage, null, MediaTypeNames.Text.Html);

            // Each icon path comes from the configuration and must name a readable JPEG file;
            // LinkedResource loads it from disk, so a wrong path makes the whole send throw.
            if (i_applySignature)
            {
                //Obnovel ICON
                var icon = new LinkedResource(i_configuration.ObnovelIconFilePath);
                // Must equal the cid: value in the signature's logo img tag.
                icon.ContentId = "obnovel-icon.jpg@obnovel";
                icon.ContentType = new ContentType("image/jpeg");
                view.LinkedResources.Add(icon);

                //Facebook ICON
                var iconFacebook = new LinkedResource(i_configuration.FacebookIconFilePath);
                iconFacebook.ContentId = "facebook-icon.jpg@obnovel";
                iconFacebook.ContentType = new ContentType("image/jpeg");
                view.LinkedResources.Add(iconFacebook);

                //Instagram ICON
                var iconInstagram = new LinkedResource(i_configuration.InstagramIconFilePath);
                // Must equal, character for character, the cid: value of the third icon in the
                // signature.
                iconInstagram.ContentId = "instangram-icon.jpg@obnovel";
                iconInstagram.ContentType = new ContentType("image/jpeg");
                view.LinkedResources.Add(iconInstagram);


                //LinkedIn ICON
                var iconLinkedIn = new LinkedResource(i_configuration.LinkedInIconFilePath);
                iconLinkedIn.ContentId = "linkedin-icon.jpg@obnovel";
                iconLinkedIn.ContentType = new ContentType("image/jpeg");
                view.LinkedResources.Add(iconLinkedIn);

                //Youtube ICON
                var iconYoutube = new LinkedResource(i_configuration.YoutubeIconFilePath);
                iconYoutube.ContentId = "youtube-icon.jpg@obnovel";
                iconYoutube.ContentType = new ContentType("image/jpeg");
                view.LinkedResources.Add(iconYoutube);
            }

            // Null means no extra resources; any that are given share the view with the icons.
            if (i_linkedResources != null)
            {
                foreach (LinkedResource res in i_linkedResources)
                {
                    view.LinkedResources.Add(res);
                }
            }

            return view;
        }

        #region Validation

        /// <summary>
        /// Returns true only for non-empty text that MailAddress can parse. A display name followed
        /// by an angle-bracketed address also passes, while text with no @ throws FormatException
        /// inside the try and yields false.
        /// </summary>
        public bool IsEmailAddressValid(string i_emailAddress)
        {
            if (string.IsNullOrEmpty(i_emailAddress))
                return false;
            try
            {
                new System.Net.Mail.MailAddress(i_emailAddress);
                return true;
            }
            catch (System.Exception)
            {
                // Any exception, not only FormatException, counts as invalid.
                return false;
            }
        }

        #endregion

    }
}
