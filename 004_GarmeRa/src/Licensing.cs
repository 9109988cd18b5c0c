/*
 * Binds a software license to one machine and one app, and keeps the license's RSA key and
 * certificate as files in the working directory. The constructor builds a fingerprint from a PCI
 * Ethernet adapter's MAC and the serial of the disk holding C:. It hashes that fingerprint with
 * SHA3-512, and the hash becomes the password of the local PFX. generateNew renames the current
 * PFX/CRT/PEM set to temp_ copies, writes a fresh set through GenerateKeys and registers the new
 * serial and public key with the license server. If the server accepts, the temp_ copies are
 * deleted; otherwise the new files are deleted and the old ones are moved back. Other methods read
 * the certificate subject's OU as a license stage, encrypt and decrypt text with the key pair,
 * fetch and decrypt server-supplied content, and report or verify the license over JSON, mostly
 * signalling failure with negative codes such as -20 or -23. The file names and finaladdr are
 * static, so every instance and every static method shares them.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Asn1.Pkcs;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using System.Net;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using System.Net.Http.Json;
using System.Net.Http;
using System.Diagnostics;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using PemWriter = Org.BouncyCastle.OpenSsl.PemWriter;

namespace GarmeRa
{
    /// <summary>
    /// An instance holds one machine fingerprint and the PFX password derived from it. The static
    /// helpers instead work from the static file names, which a constructor call must set first.
    /// </summary>
    public class Licensing
    {
        public static int err = 0;

        public string SN;

        public string passwdweb;
        private static X509Certificate2 cert = null;

        public static RSA publicKey = null;
        public string appnameholder;

        /// <summary>
        /// The constructor fills macaddr, hddsn and appname; ipaddr and SerialCertificat stay null
        /// until a caller sets them before VerifyData.
        /// </summary>
        public currentStatus localLicense;
        public int newVersion;


        /* --------------- Strucutra date pentru verificarea licentei ------------------- */
        public struct currentStatus
        {
            /// <summary>
            /// VerifyData serializes this struct as the body of the server's login call, and each
            /// property name becomes a JSON key, so renaming one changes what the server receives.
            /// </summary>
            public string macaddr { get; set; }     //Mac Address
            public string hddsn { get; set; }       //HDD SN
            public string ipaddr { get; set; }      //External IP Address
            public string appname { get; set; }     //AppName
            public string SerialCertificat { get; set; }     //SerialNumber Certificat
        }

        /* --------------- Strucutra date pentru notificarea unui eveniment suspect la server ------------------- */
        public struct Infrigement
        {
            /// <summary>
            /// SendData posts this struct to the server's send endpoint; property names are the
            /// JSON keys.
            /// </summary>
            public string macaddr { get; set; }     //Mac Address
            public string hddsn { get; set; }       //HDD SN
            public string ipaddr { get; set; }      //External IP Address
            public string appname { get; set; }     //AppName
            public string message { get; set; }     //InfrigementMessage
            public string SerialCertificat { get; set; }     //SerialNumber Certificat
        }

        /* --------------- Strucutra date pentru coresponderea codurilor trimise de catre server ------------------- */
        public struct ServerMessage
        {
            /// <summary>
            /// Filled from the JSON replies of the register and login calls. Because it is a
            /// struct, an instance that is never filled has errcode 0 and null strings, which is
            /// what RegisterLicense returns when the server answers with a non-success status.
            /// </summary>
            public int errcode { get; set; }       //Cod
            public string message { get; set; }    //Mesaj translat pe baza codului
            public string datainreg { get; set; }  //Data inregistrarii
            public string dataexp { get; set; }    //Data expirarii
        }


        /// <summary>
        /// Lowercase hex SHA3-512 of Enc, set in the constructor, and the password CheckUpdate,
        /// EncodeNetString and DecodeNetString use to open the PFX. generateNew and GenerateKeys
        /// recompute the same value from Enc, so the PFX they write opens with this password as
        /// long as Enc is unchanged.
        /// </summary>
        public string textd = "";
        public string publickey = "";
        public string encwebaddr = "";
        public string activateaddr = "";
        /// <summary>
        /// Fingerprint text "mac|disk|app"; for example MAC "001122334455", disk "S3Z1" and app
        /// "App" give "001122334455|S3Z1|App". An empty MAC still leaves the string starting with
        /// "|".
        /// </summary>
        public string Enc = "";

        public string? FinalStatusWebResponse = "";

        public int FinalCodeWebResponse = 0;

        /// <summary>
        /// Overwritten by GetImageDAT and GetImageDAT2 with the last decrypted result, or with the
        /// error code they return, and shared by all callers.
        /// </summary>
        public static string finaladdr = "";
        private static string webresponse = "";
        private static string adresaIP = "";
        private static string appname = "";
        private static string filename = "";

        public static UpdateResponse respp = new UpdateResponse();

        /* ------------------------------------------------------Constructor---------------------------------------------------------------------- */
        public Licensing(string appName)
        {
            // The order is required: MAC and disk serial must be read before Enc is built, and Enc
            // before its hash. getMac gives "" when no PCI Ethernet adapter qualifies, and
            // gethddsn gives "00_00" when the WMI query throws.
            localLicense.macaddr = getMac();
            localLicense.hddsn = gethddsn();
            localLicense.appname = appName;
            Enc = localLicense.macaddr + "|" + localLicense.hddsn + "|" + localLicense.appname;
            // Relative names, so the files are looked up in the process's current directory. These
            // assignments also set the values that static methods such as DecodeString, decodeUrl
            // and LicenseStatus read.
            crtCertificate = "certificate.crt";
            pfxCertificate = "certificate.pfx";
            pemCertificate = "publickey.pem";
            textd = ComputeHash(Enc);
            appnameholder = appname;
        }

        /// <summary>
        /// Static fields that start as empty strings; each constructor call sets them to the fixed
        /// file names, so the static readers need a Licensing to have been built first.
        /// </summary>
        public static string crtCertificate = "";
        public static string pfxCertificate = "";
        public static string pemCertificate = "";



        /* -------------------------- Functia asincrona pentru validarea unui nou update prin comparatie versiuni ------------------------------ */
        public async Task<UpdateResponse> CheckUpdate(string url)
        {
            /* ----------- Loadam certificatul pfx cu cheile RSA -------------------*/

            X509Certificate2 certificate = new X509Certificate2("certificate.pfx", textd);
            /* --------- Impachetam datele de comparat la server intr-un obiect ---------*/
            var jsonObject = new
            {
                appname = localLicense.appname,
                SerialCertificat = certificate.SerialNumber.ToString()
            };
            /* --------- Impachetam in format JSON -----------*/
            string jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(jsonObject);
            // Opening the PFX happens before this try, so a missing file or a wrong password
            // throws to the caller instead of returning null.
            try
            {
                /* --------- Declaram obiectul REST si trimite datele --------- */
                using (HttpClient client = new HttpClient())
                {
                    /* ---------- Creaza si deseriaza obiectul trimis si returnat de la server ---------- */
                    var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
                    // Any status code is accepted: whatever body comes back is passed to the
                    // deserializer, and a network error or unreadable JSON ends in the catch.
                    HttpResponseMessage response = await client.PostAsync(url, content);
                    string responseData = await response.Content.ReadAsStringAsync();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<UpdateResponse>(responseData);

                }
            }
            catch (Exception)
            {
                // Null is the only failure signal of the update check, so callers must test for it
                // before reading Version or File.
                return null;
            }
        }

        /// <summary>
        /// Posts the registration data as JSON to newUrl + "register", so newUrl must already end
        /// with the path separator. Returns the server's errcode, which generateNew treats as
        /// success when above zero. A non-success HTTP status gives 0, and a thrown exception gives
        /// -23.
        /// </summary>
        public async Task<int> RegisterLicense(RegData DAT, string newUrl)
        {

            ServerMessage smm = new ServerMessage();

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(DAT);

            using (HttpClient httpClient = new HttpClient())
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(newUrl + "register", content);
                        if (response.IsSuccessStatusCode)
                        {
                            string responseContent = await response.Content.ReadAsStringAsync();
                            smm = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerMessage>(responseContent);
                        }
                    }
                    catch (Exception)
                    {
                        return -23;
                    }
                }
            }

            // A positive errcode marks an accepted registration; generateNew keys its
            // keep-or-restore choice on the same test.
            if (smm.errcode > 0) //Reusita
            {
                return smm.errcode;
            }

            return smm.errcode;
        }




        /// <summary>
        /// Creates a self-signed 2048-bit RSA certificate for CN=localhost and writes it with its
        /// private key to localhost.pfx in the current directory. It imports the certificate into
        /// the LocalMachine personal store, which needs administrator rights, and binds it to
        /// httpsPort through netsh.
        /// </summary>
        public static void GenerateCerthttps(string pfxPassword, int httpsPort)
        {
            // Define certificate details
            string subjectName = "CN=localhost";
            // Roughly ten years (3650 / 365 = 10).
            int validityPeriodInDays = 3650;

            using (var rsa = RSA.Create(2048))
            {
                // The request is signed with SHA-256 and PKCS#1 v1.5 padding by the same key it
                // certifies.
                var request = new CertificateRequest(
                    subjectName,
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
                // Add CA basic constraints extension
                request.CertificateExtensions.Add(
    new X509BasicConstraintsExtension(
        certificateAuthority: true,  // This certificate is a CA
        hasPathLengthConstraint: false,  // No path length constraints
        pathLengthConstraint: 0,  // No constraint on sub-certificates
        critical: true  // Make it critical
    )
);

                // Add Key Usage extension for signing
                request.CertificateExtensions.Add(
    new X509KeyUsageExtension(
        keyUsages: X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.DigitalSignature,
        critical: true
    )
);

                // Add Extended Key Usage for Server Authentication
                request.CertificateExtensions.Add(
    new X509EnhancedKeyUsageExtension(
        new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") },  // Server Authentication OID
        critical: true
    )
);

                // Valid from this moment in local time until validityPeriodInDays days later.
                var certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(validityPeriodInDays));

                // The PFX bytes include the private key, protected with pfxPassword; the same
                // bytes feed both the file and the store import.
                byte[] pfxData = certificate.Export(X509ContentType.Pfx, pfxPassword);
                // Save the PFX file
                string pfxFilePath = Path.Combine(Directory.GetCurrentDirectory(), "localhost.pfx");
                File.WriteAllBytes(pfxFilePath, pfxData);  // Save as PFX

                // Import certificate into the personal store
                using (X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // PersistKeySet keeps the imported private key after this X509Certificate2
                    // object is gone, so the store entry still has a usable key.
                    store.Add(new X509Certificate2(pfxData, pfxPassword, X509KeyStorageFlags.PersistKeySet));
                    store.Close();
                }

                // Get the thumbprint of the certificate
                string thumbprint = certificate.Thumbprint;
                Console.WriteLine("Certificate Thumbprint: " + thumbprint);

                // Bind the certificate to the desired port
                BindCertificateToPort(thumbprint, httpsPort);
            }
        }

        public static void BindCertificateToPort(string thumbprint, int port)
        {
            // Remove spaces from the thumbprint
            thumbprint = thumbprint.Replace(" ", "").ToUpper();

            // Construct the netsh command
            string command = $"http add sslcert ipport=0.0.0.0:{port} certhash={thumbprint} appid={{00112233-4455-6677-8899-AABBCCDDEEFF}}";

            // Output is redirected and no window or shell is used, so the command runs silently
            // and its text can be read back.
            ProcessStartInfo startInfo = new ProcessStartInfo("netsh", command)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read to the end before waiting, and only the error text is
                // printed, when the exit code is nonzero.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();

                if (process.ExitCode == 0)
                {
                    Console.WriteLine($"Certificate successfully bound to port {port}.");
                }
                else
                {
                    Console.WriteLine("Error binding certificate: " + error);
                }
            }
        }


        /// <summary>
        /// Replaces the local license with a new "L2C" certificate valid for 365 days and registers
        /// it. A positive server code keeps the new files, while a zero or negative code puts the
        /// previous files back. Returns the server code, or -11 when GenerateKeys reports failure.
        /// </summary>
        public async Task<int> generateNew(RegData t, string newUrl, string apname1) //generam certificat nou
        {
            // Same value as textd while Enc is unchanged, so GetInfo can open the PFX that
            // GenerateKeys just wrote.
            string newpass = ComputeHash(Enc);
            CertInfo newCert = new CertInfo();
            if (GenerateKeys(365, "L2C", t.Email, apname1))
            {

                // Reads the serial back from the new PFX so the server records exactly the
                // certificate now on disk.
                newCert = GetInfo(newpass);
                t.SerialCertificat = newCert.sn;
                // The PEM written by SavePublic is sent as text alongside the serial.
                t.publicKey = File.ReadAllText(pemCertificate);
                int response = await RegisterLicense(t, newUrl);
                if (response > 0)
                {
                    // Registration accepted: the backed-up temp_ files are no longer needed.
                    DeleteTempCert();
                    return response;
                }
                else
                {
                    // Registration refused or failed: the new files must be deleted first, because
                    // File.Move in RestoreOldCert will not overwrite existing files.
                    DeleteCert();
                    RestoreOldCert();
                    return response;
                }

            }
            else return -11;
        }


        /// <summary>
        /// Precondition: all three certificate files must exist and no temp_ copies may exist.
        /// BackUpOldCert runs outside the try, so its File.Move exceptions reach the caller instead
        /// of producing false. Returns false if anything after the backup throws.
        /// </summary>
        public bool GenerateKeys(int Days, string Stage, string Email, string apname)
        {
            BackUpOldCert();
            try
            {
                // The key pair, then the certificate built on it; each save below overwrites its
                // file.
                AsymmetricCipherKeyPair keyPair = GeneratePair();

                X509Certificate certificate = GenerateData(keyPair, Days, Stage, Email, apname);
                string newpass = ComputeHash(Enc);
                // The PFX is keyed with the fingerprint hash and stores the entry under the alias
                // apname.
                Savepfx(pfxCertificate, keyPair.Private, certificate, newpass, apname);
                SavePublic(pemCertificate, keyPair.Public);
                SaveCrt(crtCertificate, certificate);

                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Creates a fresh 2048-bit RSA key pair through BouncyCastle, seeded by a new
        /// SecureRandom.
        /// </summary>
        private static AsymmetricCipherKeyPair GeneratePair()
        {
            IAsymmetricCipherKeyPairGenerator generator = GeneratorUtilities.GetKeyPairGenerator("RSA");
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Builds an X.509 v3 certificate whose subject carries the email, the stage as OU and the
        /// app name as CN, and signs it with the pair's own private key. LicenseStatus later finds
        /// the stage through the "OU=" entry, and the GetInfo methods read subject fields by
        /// position, so changing the order or content of the subject changes what those methods
        /// read.
        /// </summary>
        public X509Certificate GenerateData(AsymmetricCipherKeyPair keyPair, int Days, string Stage, string Email, string appname)
        {
            var certificateGenerator = new X509V3CertificateGenerator();

            // Serial Number
            var serialNumber = BigInteger.ProbablePrime(120, new SecureRandom());
            // The serial is a random 120-bit probable prime, so it is positive and differs between
            // generations; generateNew sends it to the server as the license's identifier.
            certificateGenerator.SetSerialNumber(serialNumber);

            // Subject and Issuer
            var subject = new X509Name($"E={Email},C=RO,ST=Northvale,L=Lakeside,OU={Stage},O=SOLMEMEX SYSTEM SRL,CN={appname}");
            // The issuer holds only an organization, while the signing key is the subject's own
            // key.
            var issuer = new X509Name("O=SOLMEMEX SYSTEM SRL");
            certificateGenerator.SetSubjectDN(subject);
            certificateGenerator.SetIssuerDN(issuer);

            // Validity
            certificateGenerator.SetNotBefore(DateTime.UtcNow);
            // Starts at the current UTC time and runs for Days days, for example 365 when called
            // from generateNew.
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddDays(Days)); // Validity period

            // Public Key
            certificateGenerator.SetPublicKey(keyPair.Public);


            // The extended key usage is marked critical and allows both TLS server and client
            // authentication.
            certificateGenerator.AddExtension(
    X509Extensions.ExtendedKeyUsage,
    true,
    new ExtendedKeyUsage(new[]
    {
        KeyPurposeID.IdKPServerAuth,  // TLS Server Authentication
        KeyPurposeID.IdKPClientAuth   // TLS Client Authentication
    }));

            // Sign the certificate with the private key
            var signatureFactory = new Asn1SignatureFactory("SHA256WITHRSA", keyPair.Private);
            // Signed with SHA-256 with RSA using the new private key.
            var certificate = certificateGenerator.Generate(signatureFactory);
            return certificate;
        }




        /// <summary>
        /// Writes a PKCS#12 file holding the private key with a one-certificate chain under the
        /// alias appname. FileMode.Create overwrites any existing file, and the password protects
        /// the whole store.
        /// </summary>
        private static void Savepfx(string pfxFilePath, AsymmetricKeyParameter privateKey, X509Certificate certificate, string password, string appname)
        {
            // Create a PKCS12 store
            var store = new Pkcs12StoreBuilder().Build();

            // Add the private key with the certificate chain
            var certificateEntry = new X509CertificateEntry(certificate);
            // The chain array holds only this certificate, since it is signed by its own key.
            store.SetKeyEntry(appname, new AsymmetricKeyEntry(privateKey), [certificateEntry]);

            // Save the PFX file
            using (var file = new FileStream(pfxFilePath, FileMode.Create))
            {
                store.Save(file, password.ToCharArray(), new SecureRandom());
            }
        }

        // Save the public key in PEM format
        public void SavePublic(string pemFilePath, AsymmetricKeyParameter publicKey)
        {
            using (TextWriter writer = new StreamWriter(pemFilePath))
            {
                PemWriter pemWriter = new PemWriter(writer);

                // Convert the AsymmetricKeyParameter to RsaKeyParameters and wrap it with SubjectPublicKeyInfoFactory
                if (publicKey is RsaKeyParameters rsaPublicKey)
                {
                    // SubjectPublicKeyInfo wraps the key with its algorithm identifier, the form
                    // that PEM "PUBLIC KEY" expects.
                    var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(rsaPublicKey);
                    PemObject pemObject = new PemObject("PUBLIC KEY", publicKeyInfo.ToAsn1Object().GetEncoded());
                    pemWriter.WriteObject(pemObject);
                }
                else if (publicKey is DsaPublicKeyParameters dsaPublicKey)
                {
                    var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(dsaPublicKey);
                    PemObject pemObject = new PemObject("PUBLIC KEY", publicKeyInfo.ToAsn1Object().GetEncoded());
                    pemWriter.WriteObject(pemObject);
                }
            }
        }

        /// <summary>
        /// Reads Base64 ciphertext from binFile and decrypts it with the PFX private key. "-22"
        /// means the file could not be read. Decryption failures arrive from GetFileContent as
        /// null, because that method catches its own errors.
        /// </summary>
        public static string DecodeString(string passCert, string binFile, string appname)
        {
            try
            {
                string cifra = File.ReadAllText(binFile);
                string originalText = GetFileContent(pfxCertificate, passCert, cifra, appname);
                return originalText;
            }
            catch (Exception)
            {
                return "-22";
            }

        }

        /// <summary>
        /// Opens the PFX with password P and decrypts one PKCS#1 v1.5 block given as Base64; for a
        /// 2048-bit key that is 256 bytes, or 344 Base64 characters. Returns the UTF-8 text, ""
        /// when the PFX has no private key, and null on any exception, including a bad password,
        /// bad Base64 or a key that is not RSACng.
        /// </summary>
        public static string GetFileContent(string pfxFilePath, string P, string encryptedText, string appname)
        {
            string decryptedText = "";

            try
            {
                // Incarca certificatul PFX protejat cu parola
                var certificate = new X509Certificate2(pfxFilePath, P, X509KeyStorageFlags.Exportable);

                // Verifica daca certificatul contine cheia privata
                if (certificate.HasPrivateKey)
                {
                    // Obtine cheia privata
                    var privateKey = (RSACng)certificate.GetRSAPrivateKey();

                    // Decodifica din Base64
                    byte[] cipherTextBytes = Convert.FromBase64String(encryptedText);

                    // Decripteaza cu cheia privata
                    var decryptedBytes = privateKey.Decrypt(cipherTextBytes, RSAEncryptionPadding.Pkcs1);

                    // Converteste in string
                    decryptedText = Encoding.UTF8.GetString(decryptedBytes);
                }
                else
                {
                    certificate.Reset();
                    certificate.Dispose();
                }
                return decryptedText;
            }
            catch (Exception)
            {
                return null; //C-ar crapa pe alta parte, stiu ca e ineficient.
            }
        }

        /// <summary>
        /// Follows WMI associations from logical disk C: to its partitions and on to the physical
        /// drives, keeping the serial of the last drive visited. The result is "" when no drive is
        /// found and "00_00" when a query throws or a drive has no serial, since the null property
        /// throws on ToString.
        /// </summary>
        public string gethddsn()
        {
            string diskSerial = "";
            try
            {
                var diskQuery = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='C:'} WHERE AssocClass=Win32_LogicalDiskToPartition");

                foreach (ManagementObject partition in diskQuery.Get())
                {
                    string partitionId = partition["DeviceID"].ToString();
                    var drive = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId + "'} WHERE AssocClass=Win32_DiskDriveToDiskPartition");

                    foreach (ManagementObject disk in drive.Get())
                    {
                        // Underscores are stripped, so a serial "S3Z_1" becomes "S3Z1".
                        diskSerial = disk["SerialNumber"].ToString().Replace("_", ""); ;
                    }
                }
                Console.WriteLine("No physical disk found for the C: drive.");
            }
            catch (Exception)
            {
                diskSerial = "00_00";
            }

            return diskSerial;
        }

        // Functie pentru obtinerea adresei MAC a interfetei de retea
        public string getMac()
        {
            string macAddress = string.Empty;
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface ni in interfaces)
            {
                // Verificam daca interfata este de tip Ethernet, adica placa de retea
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    string id = ni.Id;

                    // Obtinere detalii virtual pci. Cu scop de verificare a HyperV
                    try
                    {
                        string query = $"SELECT PNPDeviceID FROM Win32_NetworkAdapter WHERE GUID = '{id}'";
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                        {
                            foreach (ManagementObject obj in searcher.Get())
                            {
                                // Lowercased so the "pci" and "usb" checks are case-insensitive; a
                                // missing property becomes "" and is skipped.
                                string pnpDeviceID = obj["PNPDeviceID"]?.ToString().ToLower() ?? "";
                                if (!string.IsNullOrEmpty(pnpDeviceID) && pnpDeviceID.Contains("pci") && !pnpDeviceID.Contains("usb"))
                                {
                                    // Returnare adresa MAC
                                    return ni.GetPhysicalAddress().ToString();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        return string.Empty;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Downloads Base64 ciphertext from fileUrl and decrypts it with the PFX private key opened
        /// by passwd; the result is also stored in finaladdr. "-20" means the download failed,
        /// while a failed decryption yields null from GetFileContent.
        /// </summary>
        public static async Task<string> GetImageDAT(string fileUrl, string passwd, string appN)
        {
            string encUrl = "";
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    encUrl = await httpClient.GetStringAsync(fileUrl);
                    finaladdr = decodeUrl(encUrl, passwd, appN);
                    return finaladdr;
                }
                catch (Exception)
                {
                    return "-20";
                }
            }
        }


        /// <summary>
        /// Same as GetImageDAT except that decodeUrl2 uses "image2.dat" as the PKCS#12 file holding
        /// the private key, so that file must exist and open with passwd.
        /// </summary>
        public static async Task<string> GetImageDAT2(string fileUrl, string passwd, string appN)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                try
                {
                    string encUrl = await httpClient.GetStringAsync(fileUrl);
                    finaladdr = decodeUrl2(encUrl, passwd, appN);
                    return finaladdr;
                }
                catch (Exception)
                {
                    return "-20";
                }
            }
        }

        /// <summary>
        /// Posts the report to server + "send" and expects the reply body to be a plain integer.
        /// -12 means a non-success status; -13 covers network errors and a body that int.Parse
        /// rejects.
        /// </summary>
        public static async Task<int> SendData(Infrigement inf, string server)
        {
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(inf);

            using (HttpClient httpClient = new HttpClient())
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(server + "send", content);
                        if (response.IsSuccessStatusCode) //Reusita
                        {
                            string responseContent = await response.Content.ReadAsStringAsync();
                            return int.Parse(responseContent);
                        }
                        else
                        {
                            return -12;
                        }
                    }
                    catch (Exception)
                    {
                        return -13;
                    }
                }
            }
        }

        /// <summary>
        /// Posts the machine status to server + "login" and returns the server's JSON reply as a
        /// ServerMessage. Local failures are turned into ServerMessages too: -14 for a non-success
        /// status, -15 for any exception including unreadable JSON.
        /// </summary>
        public static async Task<ServerMessage> VerifyData(currentStatus actual, string server)
        {
            ServerMessage smm = new ServerMessage();

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(actual);

            using (HttpClient httpClient = new HttpClient())
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    try
                    {
                        HttpResponseMessage response = await httpClient.PostAsync(server + "login", content);
                        if (response.IsSuccessStatusCode) //Reusita
                        {
                            string responseContent = await response.Content.ReadAsStringAsync();
                            smm = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerMessage>(responseContent);
                        }
                        else
                        {
                            smm.errcode = -14;
                            smm.message = "Verificarea licenței nu s-a realizat cu success.";
                        }
                    }
                    catch (Exception)
                    {
                        smm.errcode = -15;
                        smm.message = "Eroare generală de comunicare cu serverul de licențiere.";
                    }
                }
            }

            return smm;

        }

        /// <summary>
        /// Reachability probe: returns 1 only when the body is exactly "404 - Not Found", which is
        /// taken as the server's answer. Any other body, a timeout after 5 seconds, or an error
        /// gives -1, and the HTTP status code itself is never checked.
        /// </summary>
        public static async Task<int> OnlineServer(string server)
        {
            using HttpClient httpClient = new HttpClient();
            try
            {
                // Create a CancellationTokenSource with a 5-second timeout
                using CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));


                // Send GET request with the cancellation token
                HttpResponseMessage response = await httpClient.GetAsync(server, cts.Token);
                string responseBody = await response.Content.ReadAsStringAsync();

                // Verifica daca raspunsul este exact "404 - Not Found"
                if (responseBody == "404 - Not Found")
                {
                    return 1;
                }
                else
                {
                    return -1;
                }

            }
            catch (OperationCanceledException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Decrypts with the shared pfxCertificate. GetFileContent catches its own errors, so
        /// failures usually return null and "-21" appears only if something outside that call
        /// throws.
        /// </summary>
        public static string decodeUrl(string encdUrl, string passwd, string appn)
        {
            string decodef = "";
            try
            {
                decodef = GetFileContent(pfxCertificate, passwd, encdUrl, appn);
                return decodef;
            }
            catch (Exception)
            {

                return "-21";
            }
        }

        /// <summary>
        /// Like decodeUrl but with "image2.dat" as the key file; "-26" is its own outer error code.
        /// </summary>
        public static string decodeUrl2(string encdUrl, string passwd, string appn)
        {
            string decodef = "";
            try
            {
                decodef = GetFileContent("image2.dat", passwd, encdUrl, appn);
                return decodef;
            }
            catch (Exception)
            {

                return "-26";
            }
        }


        /// <summary>
        /// Removes the temp_ backups after a successful registration; File.Delete does not throw
        /// for a file that is already gone.
        /// </summary>
        public void DeleteTempCert()
        {
            File.Delete("temp_" + pfxCertificate);
            File.Delete("temp_" + crtCertificate);
            File.Delete("temp_" + pemCertificate);
        }

        /// <summary>
        /// Removes the current certificate set; it must run before RestoreOldCert, because
        /// File.Move refuses to overwrite existing files.
        /// </summary>
        public void DeleteCert()
        {
            File.Delete(pfxCertificate);
            File.Delete(crtCertificate);
            File.Delete(pemCertificate);

        }

        /// <summary>
        /// Renames the three files in order. If one move throws, for example because a source is
        /// missing or a temp_ file already exists, the files moved before it stay renamed.
        /// </summary>
        public void BackUpOldCert()
        {
            File.Move(pfxCertificate, "temp_" + pfxCertificate);
            File.Move(crtCertificate, "temp_" + crtCertificate);
            File.Move(pemCertificate, "temp_" + pemCertificate);
        }

        /// <summary>
        /// Reverses BackUpOldCert in the same order, with the same partial-move behaviour if one
        /// step throws.
        /// </summary>
        public void RestoreOldCert()
        {
            File.Move("temp_" + pfxCertificate, pfxCertificate);
            File.Move("temp_" + crtCertificate, crtCertificate);
            File.Move("temp_" + pemCertificate, pemCertificate);
        }



        /// <summary>
        /// Encrypts one PKCS#1 v1.5 block with the public key from the DER certificate file and
        /// writes it as Base64 for DecodeString to read. A 2048-bit key takes at most 256 - 11 =
        /// 245 UTF-8 bytes; longer input throws and the method returns false.
        /// </summary>
        public bool EncodeString(string input, string binFile)
        {
            try
            {
                X509Certificate2 certificate = new X509Certificate2(crtCertificate);
                using (RSA? rsa = certificate.GetRSAPublicKey())
                {
                    if (rsa != null)
                    {
                        byte[] dataToEncrypt = Encoding.UTF8.GetBytes(input);
                        byte[] encryptedData = rsa.Encrypt(dataToEncrypt, RSAEncryptionPadding.Pkcs1);
                        File.WriteAllText(binFile, Convert.ToBase64String(encryptedData));
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Encrypts text of any length with the PFX's public key, block by block, and writes the
        /// Base64 blocks joined by "|" for DecodeNetString. Returns null on success or the
        /// exception message on failure. Empty input runs no loop pass, so nothing is written, yet
        /// null is still returned.
        /// </summary>
        public string? EncodeNetString(string input, string binFile)
        {
            try
            {
                // Load the public key from the PFX file
                X509Certificate2 certificate = new X509Certificate2(pfxCertificate, textd, X509KeyStorageFlags.Exportable);
                using (RSA? rsa = certificate.GetRSAPublicKey())
                {
                    if (rsa == null)
                        throw new Exception("No RSA public key found.");

                    // PKCS#1 v1.5 padding takes 11 bytes, so a 2048-bit key allows 256 - 11 = 245
                    // bytes per block. A 600-byte input splits into 245, 245 and 110 bytes, giving
                    // three blocks.
                    int maxInputSize = (rsa.KeySize / 8) - 11;     // Each block will be encrypted individually
                    byte[] dataToEncrypt = Encoding.UTF8.GetBytes(input);
                    List<string> encryptedBlocks = new List<string>();

                    for (int i = 0; i < dataToEncrypt.Length; i += maxInputSize)
                    {
                        int blockSize = Math.Min(maxInputSize, dataToEncrypt.Length - i);
                        byte[] block = new byte[blockSize];
                        Array.Copy(dataToEncrypt, i, block, 0, blockSize);

                        byte[] encryptedBlock = rsa.Encrypt(block, RSAEncryptionPadding.Pkcs1);
                        encryptedBlocks.Add(Convert.ToBase64String(encryptedBlock));


                        // The file is rewritten on each pass with every block so far, so after the
                        // last pass it holds all blocks.
                        File.WriteAllText(binFile, string.Join("|", encryptedBlocks)); // Use a special separator for blocks
                    }


                    return null; // Success
                }
            }
            catch (Exception ex)
            {
                return ex.Message; // Error message
            }
        }

        /// <summary>
        /// Reverses EncodeNetString: splits the file on "|", which never appears in Base64,
        /// decrypts each block with the PFX private key and joins the plaintext bytes. Returns the
        /// text, or the exception message if anything throws.
        /// </summary>
        public string? DecodeNetString(string encryptedFilePath)
        {
            try
            {
                // Load the private key from the PFX file
                X509Certificate2 certificate = new X509Certificate2(pfxCertificate, textd, X509KeyStorageFlags.Exportable);
                using (RSA? rsa = certificate.GetRSAPrivateKey())
                {
                    if (rsa == null)
                        throw new Exception("No RSA private key found.");

                    List<byte> fullyDecryptedData = new List<byte>();

                    string encryptedContent = File.ReadAllText(encryptedFilePath);
                    string[] encryptedBlocks = encryptedContent.Split('|'); // Split by block delimiter

                    foreach (var block in encryptedBlocks)
                    {
                        byte[] encryptedBlock = Convert.FromBase64String(block);
                        byte[] decryptedBlock = rsa.Decrypt(encryptedBlock, RSAEncryptionPadding.Pkcs1);
                        fullyDecryptedData.AddRange(decryptedBlock); // Append decrypted data
                    }

                    // Bytes are decoded once after joining, so a multi-byte UTF-8 character split
                    // across two blocks comes back whole.
                    return Encoding.UTF8.GetString(fullyDecryptedData.ToArray()); // Success, return decrypted message
                }
            }
            catch (Exception ex)
            {
                return ex.Message; // Error message
            }
        }
        /// <summary>
        /// Maps the OU of the certificate file's subject to a status code: "FRNL" gives 0, "L2C" 1,
        /// "VLT" 2, "VLL" 3, and any other value -3. It requires a readable certificate and an OU
        /// entry followed by a comma; otherwise the string calls throw to the caller.
        /// </summary>
        public static int LicenseStatus()
        {
            string subject = subjectName(crtCertificate);
            string strToLook = "OU=";
            int ouPoz = subject.IndexOf(strToLook);
            string strMagic = ",";
            // The comma is searched from the OU entry onward. For "…,OU=L2C,O=…", magicPoz is 6,
            // so the value starts 3 past "OU=" and is 6 - 3 = 3 characters long: "L2C".
            int magicPoz = subject.Substring(ouPoz, subject.Length - ouPoz).IndexOf(strMagic);
            string ouString = subject.Substring(ouPoz + 3, magicPoz - 3);
            if (ouString == "L2C")
            {
                return 1;
            }
            else if (ouString == "FRNL")
            {
                return 0;
            }
            else if (ouString == "VLT")
            {
                return 2;
            }
            else if (ouString == "VLL")
            {
                return 3;
            }
            else
            {
                return -3;
            }
        }

        /// <summary>
        /// Returns the subject DN as BouncyCastle formats it, or null when the file cannot be
        /// loaded or parsed.
        /// </summary>
        public static string subjectName(string certName)
        {
            try
            {
                var cert = LoadCertificate(certName);
                if (cert != null)
                {
                    var subjectField = cert.SubjectDN.ToString();

                    return subjectField;
                }
                else return null;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Parses an X.509 certificate from the file with BouncyCastle, as DER or PEM. Returns null
        /// when the file is missing or cannot be read.
        /// </summary>
        public static Org.BouncyCastle.X509.X509Certificate LoadCertificate(string crtFilePath)
        {
            try
            {
                // Open the CRT file
                using (var certFile = new FileStream(crtFilePath, FileMode.Open, FileAccess.Read))
                {
                    // Create a CertificateParser to read the X.509 certificate
                    var certParser = new X509CertificateParser();
                    var certificate = certParser.ReadCertificate(certFile);

                    return certificate;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the SHA3-512 digest of the UTF-8 input as 128 lowercase hex characters.
        /// BitConverter gives "AB-CD-…", and removing the dashes and lowercasing gives "abcd…". The
        /// same input always gives the same hash, which is how the same machine and app reopen
        /// their PFX.
        /// </summary>
        public string ComputeHash(string input)
        {
            // Convert the input string to a byte array
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);

            // Initialize SHA3-512 digest
            var digest = new Sha3Digest(512);
            digest.BlockUpdate(inputBytes, 0, inputBytes.Length);

            // Compute the hash
            byte[] hashBytes = new byte[digest.GetDigestSize()];
            digest.DoFinal(hashBytes, 0);

            // Convert the hash to a hexadecimal string
            string hashHex = BitConverter.ToString(hashBytes).Replace("-", "").ToLower();

            return hashHex;
        }

        /// <summary>
        /// Asks a public echo service for this machine's external IPv4 or IPv6 address.
        /// IPAddress.Parse rejects anything that is not an address, and the method returns "" on
        /// any failure.
        /// </summary>
        public string getIP()
        {
            try
            {
                // Trim strips the real trailing newline; the Replace calls match the literal
                // two-character text backslash-r and backslash-n.
                string externalIP = new System.Net.WebClient().DownloadString("http://icanhazip.com").Replace("\\r\\n", "").Replace("\\n", "").Trim();
                IPAddress address = IPAddress.Parse(externalIP);
                string formattedIP = address.ToString();
                return formattedIP;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Treats a successful DNS lookup of a public host name as being online; any exception
        /// gives false.
        /// </summary>
        public bool checkInternet()
        {
            try
            {
                System.Net.Dns.GetHostByName("www.google.com");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Filled by the GetInfo variants from the PFX; each sets Owner to true, and the sn field
        /// carries the certificate serial used for registration.
        /// </summary>
        public class CertInfo
        {
            public string AppName { get; set; }
            public string Status { get; set; }
            public string Email { get; set; }
            public DateTime NotAfter { get; set; }
            public bool Valid { get; set; }
            public bool Owner { get; set; }
            public string sn { get; set; }
            public string subject { get; set; }
        }



        /* --------- o clasa pentru raspunsurile server-ului ----------*/
        public class UpdateResponse
        {
            /// <summary>
            /// Filled from the update server's JSON by CheckUpdate; the property names match the
            /// reply's keys.
            /// </summary>
            public int errcode { get; set; }
            public string message { get; set; }
            public string Name { get; set; }
            public string Version { get; set; }
            public string Description { get; set; }
            public string File { get; set; }

        }

        /* --------- o clasa pentru datele de inregistrare ----------*/
        public class RegData
        {
            /// <summary>
            /// Registration payload serialized by RegisterLicense; generateNew fills
            /// SerialCertificat and publicKey, and the caller supplies the rest.
            /// </summary>
            public string appname { get; set; }
            public string macaddr { get; set; }
            public string hddsn { get; set; }
            public string ipaddr { get; set; }
            public DateTime datainreg { get; set; }
            public DateTime dataexp { get; set; }

            public string statusLicenta { get; set; }
            public string Compania { get; set; }
            public string CIF { get; set; }
            public string RegCom { get; set; }
            public string Adresa { get; set; }
            public string Localitatea { get; set; }
            public string Judetul { get; set; }
            public string Email { get; set; }
            public string Mobil { get; set; }

            public string publicKey { get; set; }

            public string SerialCertificat { get; set; }
        }

        /// <summary>
        /// Opens the PFX with getAccess and reads the subject by splitting on commas. It takes the
        /// first part minus 3 characters as AppName, the third minus 3 as Status and the seventh
        /// minus 2 as Email. A subject with fewer than seven parts, or with commas inside a value,
        /// shifts or breaks this and returns null.
        /// </summary>
        public CertInfo GetInfo(string getAccess)
        {
            try
            {
                CertInfo res = new CertInfo();
                X509Certificate2 certificate = new X509Certificate2(pfxCertificate, getAccess);
                res.subject = certificate.Subject.ToString();
                res.Owner = true;
                string[] fields = res.subject.Split(',');
                res.AppName = (fields[0]).Substring(3, fields[0].Length - 3);
                res.Status = (fields[2]).Substring(3, fields[2].Length - 3);
                res.Email = (fields[6]).Substring(2, fields[6].Length - 2);
                res.NotAfter = certificate.NotAfter;
                res.Valid = DateTime.UtcNow < certificate.NotAfter;
                res.sn = certificate.SerialNumber.ToString();
                return res;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Same reading as GetInfo but with other positions and prefix lengths: Email is the first
        /// part minus 2 characters, Status the fifth minus 4 and AppName the seventh minus 4. A
        /// part " CN=App" minus 4 gives "App".
        /// </summary>
        public CertInfo GetInfo2(string getAccess)
        {
            try
            {
                CertInfo res = new CertInfo();
                X509Certificate2 certificate = new X509Certificate2(pfxCertificate, getAccess);
                res.subject = certificate.Subject.ToString();
                res.Owner = true;
                string[] fields = res.subject.Split(',');
                res.AppName = (fields[6]).Substring(4, fields[6].Length - 4);
                res.Status = (fields[4]).Substring(4, fields[4].Length - 4);
                res.Email = (fields[0]).Substring(2, fields[0].Length - 2);
                res.NotAfter = certificate.NotAfter;
                res.Valid = DateTime.UtcNow < certificate.NotAfter;
                res.sn = certificate.SerialNumber.ToString();
                return res;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Trims the subject, then takes the first part minus 3, the third minus 4 and the seventh
        /// minus 3. For parts " OU=L2C" and " E=a@b" this yields "L2C" and "a@b". Errors are
        /// printed and give null.
        /// </summary>
        public CertInfo GetInfoSecondary(string getAccess)
        {
            try
            {
                CertInfo res = new CertInfo();
                X509Certificate2 certificate = new X509Certificate2(pfxCertificate, getAccess);
                res.subject = certificate.Subject.ToString().Trim();
                res.Owner = true;
                string[] fields = res.subject.Split(',');
                res.AppName = (fields[0]).Substring(3, fields[0].Length - 3);
                res.Status = (fields[2]).Substring(4, fields[2].Length - 4);
                res.Email = (fields[6]).Substring(3, fields[6].Length - 3);
                res.NotAfter = certificate.NotAfter;
                res.Valid = DateTime.UtcNow < certificate.NotAfter;
                res.sn = certificate.SerialNumber.ToString();
                return res;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the certificate as raw DER, overwriting the file; EncodeString and
        /// LoadCertificate read this file.
        /// </summary>
        public void SaveCrt(string crtFilePath, X509Certificate certificate)
        {
            using (var crtFile = new FileStream(crtFilePath, FileMode.Create))
            {
                byte[] certBytes = certificate.GetEncoded();
                crtFile.Write(certBytes, 0, certBytes.Length);
            }
        }
    }
}
