using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Input;
using Azure;
using Utilities;
using WpfApplication;

namespace ImagingSystem.ImageController
{
    /// <summary>
    /// Sends the active document by e-mail, as a TIFF attachment, through the SMTP server of
    /// SettingsManager.SendMailSettings.
    /// </summary>
    internal class SendMailViewModel : ViewModelBase
    {
        private readonly Workspace _Workspace;
        private string _SendTo = string.Empty;
        private string _Subject = string.Empty;

        public SendMailViewModel(Workspace workspace)
        {
            _Workspace = workspace;
            // Send is enabled only with an active document and a recipient that is not blank.
            SendCommand = new RelayCommand(param => Send(),
                                           param => _Workspace.ActiveDocument != null && !string.IsNullOrWhiteSpace(SendTo));
        }

        public string SendTo
        {
            get { return _SendTo; }
            set
            {
                if (_SendTo != value)
                {
                    _SendTo = value;
                    RaisePropertyChanged("SendTo");
                }
            }
        }

        public string Subject
        {
            get { return _Subject; }
            set
            {
                if (_Subject != value)
                {
                    _Subject = value;
                    RaisePropertyChanged("Subject");
                }
            }
        }

        /// <summary>
        /// The attachment's file name: the active document's, as a TIFF.
        /// </summary>
        public string AttachmentName
        {
            get
            {
                FileViewModel document = _Workspace.ActiveDocument;
                // Trailing asterisks and spaces are cut from the title before the extension is
                // dropped, so "Scan.jpg *" gives "Scan.tif".
                return document == null ? string.Empty : Path.GetFileNameWithoutExtension(document.Title.TrimEnd('*', ' ')) + ".tif";
            }
        }

        /// <summary>
        /// The size of the active document's pixels.
        /// </summary>
        public string AttachmentSize
        {
            get
            {
                FileViewModel document = _Workspace.ActiveDocument;
                if (document == null)
                {
                    return string.Empty;
                }
                // This is the raw pixel size, not the size of the saved file. Each row is rounded
                // up to whole bytes, and the height is widened to long first. For example, 1000 x
                // 1000 pixels at 16 bits gives 2000 bytes a row and 2,000,000 bytes, shown as "1.9
                // MB".
                long bytes = (long)document.Image.PixelHeight * ((document.Image.PixelWidth * document.Image.Format.BitsPerPixel + 7) / 8);
                // From 1 MiB up, the size shows in MB with one decimal. Below that it shows in KB
                // rounded up, so a single byte reads "1 KB".
                return bytes >= 1 << 20 ? string.Format("{0:0.0} MB", bytes / 1048576.0) : string.Format("{0:0} KB", Math.Ceiling(bytes / 1024.0));
            }
        }

        public ICommand SendCommand { get; private set; }

        /// <summary>
        /// Called when the active document changes or is saved.
        /// </summary>
        public void Refresh()
        {
            RaisePropertyChanged("AttachmentName");
            RaisePropertyChanged("AttachmentSize");
        }

        private void Send()
        {
            SendMailSettings settings = SettingsManager.SendMailSettings;
            // A fresh folder for each send lets the attachment keep the document's name without
            // meeting other files.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(folder);
                string attachment = Path.Combine(folder, AttachmentName);
                Azure.Image.Processing.MVImage.Save(attachment, _Workspace.ActiveDocument.Image, _Workspace.ActiveDocument.ImageInfo,
                                                    Azure.Image.Processing.MVImage.TIFF_FILE, false);
                // Disposing the message also disposes its attachment, which frees the file before
                // the finally block deletes the folder.
                using (MailMessage message = new MailMessage(settings.SendFrom, SendTo, Subject, string.Empty))
                using (SmtpClient client = new SmtpClient(settings.SMTPServer, int.Parse(settings.SMTPPort)))
                {
                    message.Attachments.Add(new Attachment(attachment));
                    if (settings.IsAuthenticationRequired)
                    {
                        client.Credentials = new NetworkCredential(settings.SMTPAuthenticationUser, settings.SMTPAuthenticationPwd);
                    }
                    client.Send(message);
                }
                MessageBox.Show("The image was sent.", "E-mail");
                // The panel closes only after a successful send; after a failure it stays open.
                _Workspace.IsShowSendMail = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "E-mail");
            }
            finally
            {
                // The folder goes whether or not the send worked; it may not exist if creating it
                // failed.
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
