using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;

public class CommonFunctions
{
    /// <summary>
    /// Sends the mail with the SMTP settings of Web.config; "success" or the error text.
    /// </summary>
    public string SendEmailBasedOnConfig(string to, string from, bool isHtml, string subject, string body, byte[] attachment, string attachmentName, string cc, string bcc)
    {
        try
        {
            using (MailMessage msg = new MailMessage())
            {
                msg.From = new MailAddress(from);
                AddAddresses(msg.To, to);
                AddAddresses(msg.CC, cc);
                AddAddresses(msg.Bcc, bcc);
                msg.Subject = subject;
                msg.Body = body;
                msg.IsBodyHtml = isHtml;
                if (attachment != null && attachment.Length > 0)
                {
                    msg.Attachments.Add(new Attachment(new MemoryStream(attachment), attachmentName));
                }
                // Mono's SmtpClient does not read the delivery method from the configuration: set it as configured.
                SmtpSection config = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
                SmtpClient client = new SmtpClient();
                client.DeliveryMethod = config.DeliveryMethod;
                client.PickupDirectoryLocation = config.SpecifiedPickupDirectory.PickupDirectoryLocation;
                if (client.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                {
                    // As .NET does, a message without recipients is refused (Mono writes it), and the pickup file names every
                    // envelope recipient (Mono's leaves them out, and BCC with them).
                    if (msg.To.Count + msg.CC.Count + msg.Bcc.Count == 0)
                    {
                        throw new InvalidOperationException("A recipient must be specified.");
                    }
                    foreach (MailAddress address in msg.To.Concat(msg.CC).Concat(msg.Bcc))
                    {
                        msg.Headers.Add("X-Receiver", address.Address);
                    }
                }
                client.Send(msg);
            }
            return "success";
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("Error : SendEmailBasedOnConfig : " + ex.Message);
            return ex.Message;
        }
    }

    private void AddAddresses(MailAddressCollection list, string addresses)
    {
        if (addresses != null && addresses.Trim() != "")
        {
            list.Add(addresses.Replace(';', ','));
        }
    }
}
