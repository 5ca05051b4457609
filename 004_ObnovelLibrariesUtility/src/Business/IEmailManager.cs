/*
 * Defines the contract for sending one email and checking an address. Linked resources,
 * attachments and the signature flag default here, so calls through the interface may omit them.
 */
using System.Collections.Generic;
using System.Net.Mail;


namespace Obnovel.Libraries.Utility.Business
{
    public interface IEmailManager
    {
        void SendEmail(string i_from, string i_fromName,  IEnumerable<string> i_to, string i_subject, string i_cc, string i_bcc, string i_plainText,
            string i_htmlText, string i_footer, EmailComposerConfiguration i_configuration, IEnumerable<LinkedResource> i_linkedResources = null, IEnumerable<Attachment> i_attachments = null, bool i_applySignature = true);

        bool IsEmailAddressValid(string i_emailAddress);

    }
}
