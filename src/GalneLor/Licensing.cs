/*
 * Decides whether the program runs as an activated copy, an active trial or an expired trial, and
 * turns a trial into an activated copy through a web activation call. The constructor runs
 * CheckValid, which builds a machine id from the first processor id plus the C: volume serial. On
 * first run it creates a Triple DES encrypted XML config in per-user isolated storage and writes
 * the install date to the registry. An empty hash element means trial; a filled one is checked
 * against a SHA1 of program id, machine id and email. CreateLicense depends on programId and
 * uniqueId, which CheckValid loads during construction.
 */
using System;
using System.Text;
using System.Web;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Security.Cryptography;
using System.Xml;
using System.Security.Principal;
using System.Management;
using System.Globalization;
using Microsoft.Win32;
using LicenseClass;
using LicenseClass.Activation;
using System.Reflection;

namespace GalneLor
{
    /// <summary>
    /// The public properties only report state that CheckValid sets at construction and that
    /// CreateLicense updates after a successful activation.
    /// </summary>
    public class Licensing
    {
        /// <summary>
        /// Comes from the config's programid element, which is a random six-digit number for a
        /// freshly created config, so it differs per install and feeds both the local hash check
        /// and the activation request.
        /// </summary>
        private int programId;
        private int trialDaysLeft = 0;
        private bool isValid = false;
        private bool expiredTrial = false;
        private bool isTrial = false;
        private string activationError;
        private string userEmail = string.Empty;
        /// <summary>
        /// Machine id filled by GetUniqueId; it starts empty, which is what lets GetUniqueId's loop
        /// take the first processor.
        /// </summary>
        private string uniqueId = string.Empty;
        /// <summary>
        /// Name of the encrypted config file inside isolated storage, not a library the code loads.
        /// </summary>
        private string dllFile = "sysfr32.dll";

        public int TrialDaysLeft { get { return trialDaysLeft; } }
        public bool IsValid { get { return isValid; } }
        public bool ExpiredTrial { get { return expiredTrial; } }
        public bool IsTrial { get { return isTrial; } }
        public int ProgramId { get { return programId; } }
        public string ActivationError { get { return activationError; } }

        public Licensing()
        {

            //check license
            isValid = CheckValid();

        }

        /// <summary>
        /// Concatenates the first processor's processorID with the volume serial of drive C, for
        /// example processor id "ABC" and serial "1234" give "ABC1234". The result is both stored
        /// in the field and returned.
        /// </summary>
        private string GetUniqueId()
        {
            //create uniqueid from system info
            ManagementClass mc = new ManagementClass("win32_processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // Only true while uniqueId is still empty, and together with the break this means
                // only the first processor instance is used.
                if (uniqueId == "")
                {
                    //Get only the first CPU's ID
                    uniqueId=mo.Properties["processorID"].Value.ToString();
                    break;
                }
            }


            string drive = "c";
            // Builds the WMI object path win32_logicaldisk.deviceid="c:" so that Get loads that
            // one drive's properties.
            ManagementObject dsk = new ManagementObject(@"win32_logicaldisk.deviceid=""" + drive + @":""");
            dsk.Get();
            uniqueId += dsk["VolumeSerialNumber"].ToString();
        

             return uniqueId;
        }

        /// <summary>
        /// Returns true when activated or still in trial, and sets isTrial, trialDaysLeft or
        /// expiredTrial as side effects. Parse errors or a missing storage file surface as
        /// exceptions from the constructor.
        /// </summary>
        private bool CheckValid()
        {
            //get uniqueid
            uniqueId=GetUniqueId();

            // Stays MinValue if the config lacks firstinstall, and MinValue plus the trial days
            // lies far in the past, so such a config counts as an expired trial.
            DateTime installdate = DateTime.MinValue;
            DateTime trialdaysexpire;
            int trialdays = 0;
            string hash = string.Empty;

            //get store for domain
            IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForDomain();
            //get config file
            string[] isfiles = Store.GetFileNames(dllFile);
            if (isfiles.Length == 0)
            {   //no config found,get date from registry,if exists

                // MinValue here means no registry date was found, and CreateConfig then falls back
                // to today.
                DateTime rdate;
                //get date out of registry if exists. Use this to stop renaming of the config file to generate a new trial
            rdate=    CheckRegistry();

                //create new config
                    CreateConfig(Store, rdate);

            }
            //proceed with "normal" flow
            IsolatedStorageFileStream fs = new IsolatedStorageFileStream(dllFile, FileMode.Open, Store);
            // DecryptFile leaves its stream positioned at the end after writing, so it must be
            // rewound before reading or the XML reader sees nothing.
            MemoryStream msReader = DecryptFile(fs);
            msReader.Position = 0;
            StreamReader reader = new StreamReader(msReader);
            XmlReader xmlFile = new XmlTextReader(reader);

            while (xmlFile.Read())
            {
                if (xmlFile.NodeType == XmlNodeType.Element)
                {
                    switch (xmlFile.LocalName)
                    {
                        case "firstinstall":
                            // Must use the same MM/dd/yyyy pattern CreateConfig and CheckRegistry
                            // write, or ParseExact throws.
                            installdate = DateTime.ParseExact(xmlFile.ReadString(), "MM/dd/yyyy", new DateTimeFormatInfo());
                            break;
                        case "trialdays":
                            trialdays = int.Parse(xmlFile.ReadString());
                            break;
                        case "restrictbypc":
                             bool.Parse(xmlFile.ReadString());
                            break;
                        case "hash":
                            hash = xmlFile.ReadString();
                            break;
                        case "programid":
                            programId = int.Parse(xmlFile.ReadString());
                            break;
                        case "useremail":
                            userEmail = xmlFile.ReadString();
                            break;
                    }
                }

            }
            xmlFile.Close();
            reader.Close();
            msReader.Close();
            fs.Close();
            // CreateConfig writes the hash element empty and only CreateLicense fills it, so an
            // empty hash marks an unactivated trial.
            if (string.IsNullOrEmpty(hash))
            {
                //check config date and see if trial is up
                trialdaysexpire = installdate.AddDays(trialdays);
                // With install day D and 14 trial days, expiry is D+14. On D+14 the comparison is
                // false, so it is still a trial with 0 days left; on D+15 it is expired.
                if (trialdaysexpire < DateTime.Today)
                {
                    //trial days are up
                    expiredTrial = true;
                    return false;
                }
                else
                {
                    //still in trial days
                    trialDaysLeft = (trialdaysexpire - DateTime.Today).Days;
                    isTrial = true;
                    return true;
                }
            }
            else
            {//check current hash against hash in config
                bool valid = false;
                SHA1 shaM = SHA1.Create();
                // programId turns into decimal text before concatenation, e.g. 123456, "ABC1234"
                // and "user" hash the string "123456ABC1234user". The Base64 result is upper-cased
                // and must equal the stored hash exactly, so a changed processor, C: volume serial
                // or email makes it fail.
                Byte[] bTextToHash = System.Text.Encoding.UTF8.GetBytes(programId+uniqueId+userEmail);
                shaM.ComputeHash(bTextToHash);
                string ourHash = Convert.ToBase64String(shaM.Hash).ToUpper();
                if (ourHash == hash)
                {
                	//match, valid license
                    valid = true;
                }

                return valid;
            }
        }

        /// <summary>
        /// Reads the first value under the key whatever its name; CreateConfig writes a single
        /// InstallDate value there. Returns MinValue when the key is missing or holds no values; a
        /// non-date value makes ParseExact throw.
        /// </summary>
        private DateTime CheckRegistry()
        {

            RegistryKey reg = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\\Prinonex\\AdUnlocker");

            if (reg != null)
            {
                
                string[] names = reg.GetValueNames();
                if (names.Length > 0)
                {
                        string regdateValue = (string)reg.GetValue(names[0]);
                        return DateTime.ParseExact(regdateValue, "MM/dd/yyyy", new DateTimeFormatInfo());
                }
                else
                {
                    return DateTime.MinValue;
                }
            }
            return DateTime.MinValue;

        }
        /// <summary>
        /// Writes a fresh trial config: install date, 14 trial days, restrictbypc true, an empty
        /// hash, a random program id and an empty email. It is encrypted and saved with
        /// FileMode.Create, replacing any existing file, and then the same install date is recorded
        /// under HKEY_LOCAL_MACHINE.
        /// </summary>
        private void CreateConfig(IsolatedStorageFile file, DateTime installdate)
        {
            MemoryStream msWriter = new MemoryStream();
            Random rnd = new Random();


            XmlTextWriter xmlFile = new XmlTextWriter(msWriter, Encoding.UTF8);

            //not found in registry, use today
            if (installdate == DateTime.MinValue) installdate = DateTime.Today;
            xmlFile.Formatting = Formatting.Indented;

            xmlFile.WriteStartDocument();
            xmlFile.WriteStartElement("config");

            xmlFile.WriteStartElement("firstinstall");
            xmlFile.WriteString(installdate.ToString("MM/dd/yyyy"));
            xmlFile.WriteEndElement();

            xmlFile.WriteStartElement("trialdays");
            xmlFile.WriteString("14");
            xmlFile.WriteEndElement();

            xmlFile.WriteStartElement("restrictbypc");
            xmlFile.WriteString("true");
            xmlFile.WriteEndElement();

            xmlFile.WriteStartElement("hash");
            xmlFile.WriteEndElement();

            xmlFile.WriteStartElement("programid");
            // The upper bound of Random.Next is exclusive, so ids range from 111111 to 999998.
            xmlFile.WriteString(rnd.Next(111111, 999999).ToString());
            xmlFile.WriteEndElement();

            xmlFile.WriteStartElement("useremail");
            xmlFile.WriteEndElement();



            xmlFile.WriteEndElement();
            xmlFile.WriteEndDocument();
            xmlFile.Flush();
            // EncryptFile returns a new stream holding the ciphertext; from here msWriter refers
            // to that stream, not the plain XML.
            msWriter = EncryptFile(msWriter);
            //save config
            IsolatedStorageFileStream fs = new IsolatedStorageFileStream(dllFile, FileMode.Create, file);
            msWriter.WriteTo(fs);
            //close 
            xmlFile.Close();
            msWriter.Close();
            fs.Close();
            //store date in reg
            RegistryKey reg = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\\Prinonex\\AdUnlocker");
            reg.SetValue("InstallDate", installdate.ToString("MM/dd/yyyy"));
            Microsoft.Win32.Registry.LocalMachine.Flush();

        }


        /// <summary>
        /// Passes empty proxy credentials, which makes a detected proxy use the default network
        /// credentials.
        /// </summary>
        public bool CreateLicense(string email,string activationId)
        {
            return CreateLicense(email, activationId, string.Empty, string.Empty);
        }

        /// <summary>
        /// Sends programId, email, uniqueId, the activation id and app id 1 to the activation
        /// service. A returned hash is written with the email into the config, which makes the next
        /// CheckValid succeed, and the object is marked valid at once. It needs the constructor's
        /// CheckValid to have loaded programId and uniqueId and created the config file.
        /// </summary>
        public bool CreateLicense(string email,string activationId,string proxyUsername,string proxyPassword)
        {
            LicenseClass.Activation.ActivationService serv = new LicenseClass.Activation.ActivationService();
            
            //set up proxy if necessary
            Uri activationServer = new Uri("http://www.vendor.example");
            // GetProxy returns the target host itself when no proxy applies, so a differing host
            // means a proxy is configured.
            string uri = System.Net.WebRequest.DefaultWebProxy.GetProxy(activationServer).Host.ToLower();
            int port = System.Net.WebRequest.DefaultWebProxy.GetProxy(activationServer).Port;

            //check if different..if so have proxy
            if (activationServer.Host != uri)
            {
                //if no port, use 80
                if (port == 0) port = 80;
                
                //create proxy   
                WebProxy proxy = new WebProxy(uri.Replace("http://",string.Empty), port);


                // Explicit credentials are used only when a password is given; the username alone
                // does not count.
                if (!string.IsNullOrEmpty(proxyPassword))
                {   //use the supplied proxy credentials
                    proxy.Credentials = new NetworkCredential(proxyUsername, proxyPassword);

                }
                else
                {
                    //use current proxy cred, since no network cred could be found
                    proxy.UseDefaultCredentials = true;
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                }
                //set it
                WebRequest.DefaultWebProxy = proxy;

            }

            //activate with the service
            string hash = serv.GetHash(programId, email,uniqueId,activationId,1);
            // The service reports failures as text starting with "ERROR:", e.g. "ERROR:Invalid id"
            // leaves ActivationError as "Invalid id" and the config untouched.
            if (hash.StartsWith("ERROR:"))
            { 
            //error
                activationError = hash.Replace("ERROR:","");
                return false;
            }
            //add email and hash to config
            //get store for domain
            IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForDomain();
            //get config file to add email and hash
            IsolatedStorageFileStream fs = new IsolatedStorageFileStream(dllFile, FileMode.Open, Store);
            MemoryStream msReader = DecryptFile(fs);
            //working memory doc
            XmlDocument doc = new XmlDocument();
            msReader.Position = 0;
            doc.Load(msReader);

            //add hash
            //get hash element
            XmlNodeList nodes = doc.GetElementsByTagName("hash");
            //add hash to it
            nodes.Item(0).InnerText = hash;

            //add email
            XmlNodeList emailnodes = doc.GetElementsByTagName("useremail");
            emailnodes.Item(0).InnerText = email;


            //release decrypted stream
            msReader.Close();

            //save doc to memory stream
            MemoryStream ms = new MemoryStream();
            // The document is saved before the read handle is closed and the file reopened with
            // Truncate. Truncate empties it, so a shorter ciphertext leaves no old bytes behind.
            doc.Save(ms);
            fs.Close();
            IsolatedStorageFileStream fsWrite = new IsolatedStorageFileStream(dllFile, FileMode.Truncate, Store);
            
            //encrypt memory stream
            MemoryStream msEnc = EncryptFile(ms);

            msEnc.WriteTo(fsWrite);
            //close write file
            msEnc.Close();
            ms.Close();
            fsWrite.Close();
            //close storage
            Store.Close();
            //valid and not trial
            isValid = true;
            isTrial = false;
            //not expired trial
            expiredTrial = false;
            return true;
        }

        /// <summary>
        /// Encrypts the whole plaintext with Triple DES using a 24-byte key and then an 8-byte IV,
        /// read in that order from the embedded resource. FlushFinalBlock writes the padded last
        /// block. The returned stream is positioned at its end, which callers ignore because
        /// WriteTo copies the whole buffer.
        /// </summary>
        private MemoryStream EncryptFile(MemoryStream msWriter)
        {
            //get dll
            Assembly currentassembly = this.GetType().Assembly;
            //create crypto provider
            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

            //holder for my stream as bytes
            byte[] filebuf = msWriter.ToArray();
            //read key and iv from embedded resource
            Stream receiveStream = currentassembly.GetManifestResourceStream("LicenseClass.adunlocker.key");
            BinaryReader brKey = new BinaryReader(receiveStream);
            tdes.Key = brKey.ReadBytes(24);
            tdes.IV = brKey.ReadBytes(8);

            //encrypt memory
            MemoryStream msEncWriter = new MemoryStream();
            CryptoStream crypto = new CryptoStream(msEncWriter, tdes.CreateEncryptor(), CryptoStreamMode.Write);
            msWriter.Read(filebuf, 0, filebuf.Length);

            crypto.Write(filebuf, 0, filebuf.Length);
            crypto.FlushFinalBlock();

            return msEncWriter;
        }
        /// <summary>
        /// Decrypts with the same resource key and IV, reads the plaintext as one string and
        /// rewrites it into a new memory stream through a UTF-8 StreamWriter. The stream is left
        /// positioned at the end, so both callers reset Position to 0 before parsing.
        /// </summary>
        private MemoryStream DecryptFile(FileStream fs)
        {
            //get dll
            Assembly currentassembly = this.GetType().Assembly;


            //read key and iv from embedded resource
            Stream receiveStream = currentassembly.GetManifestResourceStream("LicenseClass.adunlocker.key");
            BinaryReader brKey = new BinaryReader(receiveStream);
            //create crypto provider
                        TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = brKey.ReadBytes(24);
            tdes.IV = brKey.ReadBytes(8);

            MemoryStream msDec = new MemoryStream();
            CryptoStream cs = new CryptoStream(fs, tdes.CreateDecryptor(),
            CryptoStreamMode.Read);
            StreamWriter decWriter = new StreamWriter(msDec);
            msDec.Position = 0;
            //read crypto stream
            decWriter.Write(new StreamReader(cs).ReadToEnd());
            //close writer
            decWriter.Flush();
            return msDec;
        }

        

    }
}
