using System;
using System.IO;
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
                new SmtpClient().Send(msg);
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
