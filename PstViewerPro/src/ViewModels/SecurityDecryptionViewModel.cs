/*
 * Drives a dialog that decrypts one message (OpenPGP armored text or an S/MIME enveloped payload)
 * and verifies its signature, writing the outcome both to its own bindable properties and to the
 * main view model. The constructor lists the user's certificates, builds the commands and, for a
 * signed message with no stored result yet, starts verification at once. Decryption and
 * verification set IsBusy and a status message on the calling thread, do their work on the thread
 * pool, and send every later property change back through the WPF Dispatcher. The extractor
 * helpers pull the encrypted, signature and signed-content bytes from cached attachments or from
 * the raw MIME text.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using PstViewer.Domain;
using PstViewer.Infrastructure.Pst;
using PstViewer.Mvvm;

namespace PstViewer.ViewModels
{
    /// <summary>
    /// ViewModel responsible for handling S/MIME and OpenPGP decryption requests and signature verification.
    /// </summary>
    public sealed class SecurityDecryptionViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the data being processed: BodyText carries armored OpenPGP text and
        /// MimeContent carries the raw MIME used for S/MIME extraction.
        /// </summary>
        private readonly MessageRecord _message;
        /// <summary>
        /// Supplies the shared SecurityInfo and the attachment list, and receives decrypted content
        /// through ApplyDecryptedContent on success.
        /// </summary>
        private readonly MainViewModel _mainViewModel;
        private string _statusMessage;
        private bool _isSuccess;
        /// <summary>
        /// UseWindowsStore and UsePfxFile are kept from both being true by their setters, and
        /// LoadDiscoveredCertificates switches to the PFX source when the store has no
        /// certificates.
        /// </summary>
        private bool _useWindowsStore = true; // Default to certificate store
        private bool _usePfxFile;
        /// <summary>
        /// Read only on the S/MIME decrypt path, and only while UsePfxFile is true; a null password
        /// is passed on as an empty string.
        /// </summary>
        private string _pfxFilePath;
        private string _pfxPassword;
        private AvailableCertificateInfo _selectedStoreCertificate;
        /// <summary>
        /// Secret key source for OpenPGP decryption: an existing file at this path wins over the
        /// pasted PgpKeyText.
        /// </summary>
        private string _pgpKeyFilePath;
        private string _pgpKeyText;
        private string _pgpPassphrase;
        /// <summary>
        /// Public key source for OpenPGP verification, with the same precedence of file path over
        /// pasted text.
        /// </summary>
        private string _pgpPublicKeyFilePath;
        private string _pgpPublicKeyText;
        private string _decryptedPreviewText;
        private SignatureVerificationResult _signatureResult;

        /// <summary>
        /// Filled once, during construction, from the user's certificates; the first entry becomes
        /// the default selection.
        /// </summary>
        public ObservableCollection<AvailableCertificateInfo> DiscoveredCertificates { get; } = new ObservableCollection<AvailableCertificateInfo>();

        public SecurityDecryptionViewModel(MessageRecord message, MainViewModel mainViewModel)
        {
            _message = message ?? throw new ArgumentNullException(nameof(message));
            _mainViewModel = mainViewModel ?? throw new ArgumentNullException(nameof(mainViewModel));
            
            // The same SecurityInfo instance is shared with the main view model, so a verification
            // result written into it is seen there, and a later dialog for the message skips the
            // automatic verification.
            SecurityInfo = _mainViewModel.SecurityInfo ?? new SecurityAnalysisInfo();

            // Runs before the commands are built and settles the default certificate source and
            // selection.
            LoadDiscoveredCertificates();

            // CanExecute disables decryption while busy or when the analysis did not mark the
            // message as encrypted; verification is gated the same way on IsSigned.
            DecryptCommand = new AsyncRelayCommand(_ => ExecuteDecryptAsync(), _ => !IsBusy && SecurityInfo.IsEncrypted);
            VerifySignatureCommand = new AsyncRelayCommand(_ => ExecuteVerifySignatureAsync(), _ => !IsBusy && SecurityInfo.IsSigned);
            BrowsePfxCommand = new RelayCommand(_ => BrowsePfxFile());
            BrowsePgpKeyCommand = new RelayCommand(_ => BrowsePgpKeyFile());
            BrowsePgpPublicKeyCommand = new RelayCommand(_ => BrowsePgpPublicKeyFile());

            // Trigger verification on open if it's signed and not yet verified
            if (SecurityInfo.IsSigned && SecurityInfo.SignatureResult == null)
            {
                // The task is not awaited; IsBusy and the status text are set before it returns,
                // and failures inside it are caught and shown as status text.
                _ = ExecuteVerifySignatureAsync();
            }
        }

        public SecurityAnalysisInfo SecurityInfo { get; }

        public MessageRecord Message => _message;

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public bool IsSuccess
        {
            get => _isSuccess;
            set => SetProperty(ref _isSuccess, value);
        }

        public bool UseWindowsStore
        {
            get => _useWindowsStore;
            set
            {
                // The other source is cleared only when this one actually changes to true; setting
                // it to false leaves the other alone, so both may end up false.
                if (SetProperty(ref _useWindowsStore, value) && value)
                {
                    UsePfxFile = false;
                }
            }
        }

        public bool UsePfxFile
        {
            get => _usePfxFile;
            set
            {
                // Mirror of UseWindowsStore; when this is set to true, clearing UseWindowsStore
                // passes false, which does not call back into this setter.
                if (SetProperty(ref _usePfxFile, value) && value)
                {
                    UseWindowsStore = false;
                }
            }
        }

        public AvailableCertificateInfo SelectedStoreCertificate
        {
            get => _selectedStoreCertificate;
            set => SetProperty(ref _selectedStoreCertificate, value);
        }

        public string PfxFilePath
        {
            get => _pfxFilePath;
            set => SetProperty(ref _pfxFilePath, value);
        }

        public string PfxPassword
        {
            get => _pfxPassword;
            set => SetProperty(ref _pfxPassword, value);
        }

        public string PgpKeyFilePath
        {
            get => _pgpKeyFilePath;
            set => SetProperty(ref _pgpKeyFilePath, value);
        }

        public string PgpKeyText
        {
            get => _pgpKeyText;
            set => SetProperty(ref _pgpKeyText, value);
        }

        public string PgpPassphrase
        {
            get => _pgpPassphrase;
            set => SetProperty(ref _pgpPassphrase, value);
        }

        public string PgpPublicKeyFilePath
        {
            get => _pgpPublicKeyFilePath;
            set => SetProperty(ref _pgpPublicKeyFilePath, value);
        }

        public string PgpPublicKeyText
        {
            get => _pgpPublicKeyText;
            set => SetProperty(ref _pgpPublicKeyText, value);
        }

        public string DecryptedPreviewText
        {
            get => _decryptedPreviewText;
            set => SetProperty(ref _decryptedPreviewText, value);
        }

        public SignatureVerificationResult SignatureResult
        {
            get => _signatureResult;
            set => SetProperty(ref _signatureResult, value);
        }

        /// <summary>
        /// Treated as S/MIME when either S/MIME flag is set, or when the message is encrypted with
        /// no OpenPGP flag. For example, IsEncrypted true with every specific flag false gives
        /// IsSmime true and IsOpenPgp false.
        /// </summary>
        public bool IsSmime => SecurityInfo.IsSmimeEncrypted || SecurityInfo.IsSmimeSigned || (!SecurityInfo.IsOpenPgpEncrypted && !SecurityInfo.IsOpenPgpSigned && SecurityInfo.IsEncrypted);
        public bool IsOpenPgp => SecurityInfo.IsOpenPgpEncrypted || SecurityInfo.IsOpenPgpSigned;

        public System.Windows.Input.ICommand DecryptCommand { get; }
        public System.Windows.Input.ICommand VerifySignatureCommand { get; }
        public System.Windows.Input.ICommand BrowsePfxCommand { get; }
        public System.Windows.Input.ICommand BrowsePgpKeyCommand { get; }
        public System.Windows.Input.ICommand BrowsePgpPublicKeyCommand { get; }

        /// <summary>
        /// Any exception from the certificate lookup is swallowed; if it is thrown before the count
        /// check, the source stays on the certificate store with nothing selected.
        /// </summary>
        private void LoadDiscoveredCertificates()
        {
            try
            {
                DiscoveredCertificates.Clear();
                var certs = SmimeCryptoService.FindUserCertificates();
                foreach (var cert in certs)
                {
                    DiscoveredCertificates.Add(cert);
                }
                SelectedStoreCertificate = DiscoveredCertificates.FirstOrDefault();
                
                if (DiscoveredCertificates.Count == 0)
                {
                    // Turning the store off does not turn PFX on by itself, so both assignments
                    // are needed.
                    UseWindowsStore = false;
                    UsePfxFile = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Records only the path; the PFX file is opened and the password applied when decryption
        /// runs.
        /// </summary>
        private void BrowsePfxFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select X.509 Certificate with Private Key",
                Filter = "PKCS #12 / PFX Files (*.pfx;*.p12)|*.pfx;*.p12|All Files (*.*)|*.*"
            };

            // ShowDialog returns a nullable bool that is true only when the user confirms a file.
            if (dialog.ShowDialog() == true)
            {
                PfxFilePath = dialog.FileName;
            }
        }

        private void BrowsePgpKeyFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select OpenPGP Secret Key File",
                Filter = "OpenPGP Key Files (*.asc;*.gpg;*.pgp;*.key)|*.asc;*.gpg;*.pgp;*.key|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                // The path is kept even if reading fails; decryption opens the file directly
                // whenever it exists, so the text copy is only a fallback.
                PgpKeyFilePath = dialog.FileName;
                try
                {
                    // A read failure leaves any earlier PgpKeyText in place.
                    PgpKeyText = File.ReadAllText(dialog.FileName);
                }
                catch { }
            }
        }

        private void BrowsePgpPublicKeyFile()
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select OpenPGP Public Key or Keyring",
                Filter = "OpenPGP Public Keys (*.asc;*.gpg;*.pgp;*.key)|*.asc;*.gpg;*.pgp;*.key|All Files (*.*)|*.*"
            };

            if (dialog.ShowDialog() == true)
            {
                PgpPublicKeyFilePath = dialog.FileName;
                try
                {
                    PgpPublicKeyText = File.ReadAllText(dialog.FileName);
                }
                catch
                {
                    // Unlike the secret key browser, a failed read clears the pasted public key
                    // text.
                    PgpPublicKeyText = null;
                }
            }
        }

        /// <summary>
        /// IsBusy and the status message change on the caller's thread before the work moves to the
        /// thread pool; the finally block clears IsBusy through the Dispatcher on every path.
        /// </summary>
        private System.Threading.Tasks.Task ExecuteVerifySignatureAsync()
        {
            IsBusy = true;
            StatusMessage = "Verifying cryptographic signature...";

            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Both byte arrays are taken before the branch; only the S/MIME branch passes
                    // them on, while the OpenPGP branch verifies the body text.
                    byte[] signatureBytes = ExtractSignatureBytes();
                    byte[] detachedContentBytes = ExtractDetachedContentBytes();
                    
                    // OpenPGP is chosen when flagged, or when the item class is blank and the body
                    // contains an armor header. A null body makes the lifted comparison false.
                    if (IsOpenPgp || (string.IsNullOrWhiteSpace(_message.ItemClass) && _message.BodyText?.IndexOf("-----BEGIN PGP", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        SignatureVerificationResult res;
                        Stream publicKeyStream = null;
                        // With neither an existing file nor pasted text, a null stream is passed
                        // on; a using statement on null is legal and disposes nothing.
                        if (!string.IsNullOrWhiteSpace(PgpPublicKeyFilePath) && File.Exists(PgpPublicKeyFilePath))
                        {
                            publicKeyStream = File.OpenRead(PgpPublicKeyFilePath);
                        }
                        else if (!string.IsNullOrWhiteSpace(PgpPublicKeyText))
                        {
                            publicKeyStream = new MemoryStream(Encoding.UTF8.GetBytes(PgpPublicKeyText));
                        }

                        using (publicKeyStream)
                        {
                            res = OpenPgpCryptoService.VerifyInlineSignature(_message.BodyText, publicKeyStream);
                        }

                        // The result is stored on both this view model and the shared
                        // SecurityInfo.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            SignatureResult = res;
                            SecurityInfo.SignatureResult = res;
                            IsSuccess = res.IsValid;
                            StatusMessage = res.StatusMessage;
                        });
                    }
                    else
                    {
                        // signatureBytes is null when no .p7s attachment has a cached file, and
                        // detachedContentBytes is null when neither MIME nor body text yields
                        // content.
                        var result = SmimeCryptoService.VerifySignature(signatureBytes, detachedContentBytes);
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            SignatureResult = result;
                            SecurityInfo.SignatureResult = result;
                            IsSuccess = result.IsValid;
                            StatusMessage = result.StatusMessage;
                        });
                    }
                }
                catch (Exception ex)
                {
                    // On an exception only the status changes; any earlier SignatureResult is
                    // kept.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSuccess = false;
                        StatusMessage = "Signature verification error: " + ex.Message;
                    });
                }
                finally
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => IsBusy = false);
                }
            });
        }

        /// <summary>
        /// IsSuccess is reset up front so a previous success is not shown while the new attempt
        /// runs.
        /// </summary>
        private System.Threading.Tasks.Task ExecuteDecryptAsync()
        {
            IsBusy = true;
            StatusMessage = "Decrypting message payload...";
            IsSuccess = false;

            return System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    DecryptionResult result = null;

                    // This test differs from verification: it needs the full PGP MESSAGE header
                    // and does not look at ItemClass.
                    if (IsOpenPgp || _message.BodyText?.IndexOf("-----BEGIN PGP MESSAGE-----", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        Stream keyStream = null;
                        if (!string.IsNullOrWhiteSpace(PgpKeyFilePath) && File.Exists(PgpKeyFilePath))
                        {
                            keyStream = File.OpenRead(PgpKeyFilePath);
                        }
                        else if (!string.IsNullOrWhiteSpace(PgpKeyText))
                        {
                            keyStream = new MemoryStream(Encoding.UTF8.GetBytes(PgpKeyText));
                        }

                        // Each early return clears IsBusy itself; the finally block then clears it
                        // again.
                        if (keyStream == null)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                StatusMessage = "Please select an OpenPGP private key file (.asc or .gpg) or paste the armored key.";
                                IsBusy = false;
                            });
                            return;
                        }

                        using (keyStream)
                        {
                            // The key stream is disposed once the decryption call returns; a null
                            // passphrase becomes an empty string.
                            result = OpenPgpCryptoService.DecryptArmored(_message.BodyText, keyStream, PgpPassphrase ?? "");
                        }
                    }
                    else
                    {
                        // S/MIME fallback or explicit selection
                        byte[] envelopedData = ExtractEnvelopedBytes();
                        // A missing or empty payload stops the attempt before any certificate is
                        // loaded.
                        if (envelopedData == null || envelopedData.Length == 0)
                        {
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                StatusMessage = "Could not locate encrypted S/MIME (smime.p7m) payload in this message.";
                                IsBusy = false;
                            });
                            return;
                        }

                        X509Certificate2 selectedCert = null;
                        // The PFX source takes precedence; the store is used only when UsePfxFile
                        // is false and a certificate is selected.
                        if (UsePfxFile)
                        {
                            if (string.IsNullOrWhiteSpace(PfxFilePath) || !File.Exists(PfxFilePath))
                            {
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    StatusMessage = "Please specify a valid .PFX or .P12 certificate file.";
                                    IsBusy = false;
                                });
                                return;
                            }

                            selectedCert = SmimeCryptoService.LoadCertificateFromPfx(PfxFilePath, PfxPassword ?? "");
                        }
                        else if (SelectedStoreCertificate != null)
                        {
                            // The CurrentUser personal store is reopened read-only and searched by
                            // the selected thumbprint; with validOnly false, certificates that
                            // fail chain validation still match.
                            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                            {
                                store.Open(OpenFlags.ReadOnly);
                                selectedCert = store.Certificates.Find(X509FindType.FindByThumbprint, SelectedStoreCertificate.Thumbprint, false).OfType<X509Certificate2>().FirstOrDefault();
                            }
                        }

                        // selectedCert may be null here, which happens when the store lookup finds
                        // no match or no certificate was selected. The loaded certificate and its
                        // private key are released once the attempt ends.
                        using (selectedCert)
                            result = SmimeCryptoService.DecryptEnveloped(envelopedData, selectedCert);
                    }

                    // Runs on the UI thread; on success the preview is filled and the decrypted
                    // content is handed to the main view model.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (result != null && result.Success)
                        {
                            IsSuccess = true;
                            StatusMessage = "Decryption successful using " + result.UsedKeyOrCertInfo + "!";
                            DecryptedPreviewText = result.DecryptedText;
                            _mainViewModel.ApplyDecryptedContent(result);
                        }
                        else
                        {
                            IsSuccess = false;
                            // A null result, as when no branch produced one, falls back to a
                            // generic message.
                            StatusMessage = result?.ErrorMessage ?? "Decryption failed.";
                        }
                    });
                }
                catch (Exception ex)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        IsSuccess = false;
                        StatusMessage = "Decryption error: " + ex.Message;
                    });
                }
                finally
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() => IsBusy = false);
                }
            });
        }

        /// <summary>
        /// Prefers the first attachment named smime.p7m or with a .p7m extension whose cached file
        /// exists; otherwise it falls back to parsing MimeContent, returning null when neither
        /// works.
        /// </summary>
        private byte[] ExtractEnvelopedBytes()
        {
            var smimeAttachment = _mainViewModel.SelectedMessageAttachments?.FirstOrDefault(a => 
                string.Equals(a.FileName, "smime.p7m", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(a.Extension, ".p7m", StringComparison.OrdinalIgnoreCase));

            if (smimeAttachment != null && !string.IsNullOrWhiteSpace(smimeAttachment.CachePath) && File.Exists(smimeAttachment.CachePath))
            {
                return File.ReadAllBytes(smimeAttachment.CachePath);
            }

            if (!string.IsNullOrWhiteSpace(_message.MimeContent))
            {
                try
                {
                    // With (?s) the lazy .*? spans lines up to the first blank line after a
                    // pkcs7-mime header, then captures the run of base64 characters and line
                    // breaks, which ends at the first other character, such as the dash of a
                    // boundary line.
                    var match = Regex.Match(_message.MimeContent, @"(?s)(?:Content-Type:\s*application/pkcs7-mime.*?\r?\n\r?\n)([A-Za-z0-9+/=\r\n]+)");
                    if (match.Success)
                    {
                        // Line breaks inside the captured block are removed before decoding;
                        // malformed base64 throws and is turned into a null return by the empty
                        // catch.
                        string base64 = Regex.Replace(match.Groups[1].Value, @"\s+", "");
                        return Convert.FromBase64String(base64);
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Unlike the enveloped extractor, there is no MIME fallback: signature bytes come only
        /// from a cached .p7s attachment.
        /// </summary>
        private byte[] ExtractSignatureBytes()
        {
            var p7sAttachment = _mainViewModel.SelectedMessageAttachments?.FirstOrDefault(a => 
                string.Equals(a.FileName, "smime.p7s", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(a.Extension, ".p7s", StringComparison.OrdinalIgnoreCase));

            if (p7sAttachment != null && !string.IsNullOrWhiteSpace(p7sAttachment.CachePath) && File.Exists(p7sAttachment.CachePath))
            {
                return File.ReadAllBytes(p7sAttachment.CachePath);
            }
            return null;
        }

        /// <summary>
        /// The signed content of a multipart/signed message is its first part as it stands in the
        /// MIME text: from after the first boundary line to the line break before the next one
        /// (RFC 1847), with CRLF line endings. Without it the body text is re-encoded as UTF-8, and
        /// null is returned when the body is blank.
        /// </summary>
        private byte[] ExtractDetachedContentBytes()
        {
            // Case-insensitive and spanning lines, this captures the boundary value after
            // multipart/signed, with or without quotes, up to a quote, semicolon or line break;
            // Match.Empty has Success false.
            var boundary = string.IsNullOrWhiteSpace(_message.MimeContent) ? Match.Empty
                : Regex.Match(_message.MimeContent, @"(?is)multipart/signed.*?boundary=""?([^"";\r\n]+)");
            if (boundary.Success)
            {
                // Converting CRLF to LF first and then LF to CRLF makes mixed endings uniform; for
                // example, "a\nb\r\n" becomes "a\r\nb\r\n" without doubling carriage returns.
                string mime = _message.MimeContent.Replace("\r\n", "\n").Replace("\n", "\r\n");
                string delimiter = "--" + boundary.Groups[1].Value.Trim() + "\r\n";
                int start = mime.IndexOf(delimiter, StringComparison.Ordinal);
                // For boundary XYZ and mime "--XYZ\r\nHello\r\n--XYZ\r\n", the delimiter has
                // length 7, start is 0, and the search from index 7 finds "\r\n--XYZ" at 12, so
                // Substring(7, 5) gives "Hello".
                int end = start < 0 ? -1 : mime.IndexOf("\r\n" + delimiter.TrimEnd(), start + delimiter.Length, StringComparison.Ordinal);
                // When the closing delimiter is not found, control falls through to the body text.
                if (end >= 0) return Encoding.UTF8.GetBytes(mime.Substring(start + delimiter.Length, end - start - delimiter.Length));
            }
            if (!string.IsNullOrWhiteSpace(_message.BodyText))
            {
                return Encoding.UTF8.GetBytes(_message.BodyText);
            }
            return null;
        }
    }
}
