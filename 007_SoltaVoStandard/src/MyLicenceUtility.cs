/*
 * Computes and checks keyed checksums for XML licence files. GetLicenceHash is the one hash used
 * throughout: the write methods store its result in a checksum element, and CheckLicence
 * recomputes it and compares the strings. A licence file is hashed over its own XML with the
 * checksum element removed, while a computer licence is hashed over the upper-cased machine name
 * only. CheckLicence(string) first tries a licenceComp.xml beside the licence file, then the main
 * file.
 */
using System;
using System.Text;
using System.Xml;
using System.IO;

namespace SoltaVo.Standard
{
    internal class IntVariables
    {
        /// <summary>
        /// Used both as the encryption key in GetLicenceHash and as the password the write methods
        /// demand from their caller.
        /// </summary>
        public static string staticPassword { get { return "<STATIC_PASSWORD>"; } }
    }

    public class MyLicenceUtility
    {

        /// <summary>
        /// Takes GetHashSHA1 of Source with Windows-1250, passes it through Get8byte with 8,
        /// hex-encodes that, encrypts the hex text with EncryptTextByRijndaelAlg keyed by
        /// staticPassword, and hex-encodes the Encoding.Default bytes of the result. Writer and
        /// checker must share the same Encoding.Default for checksums to match; ErrorMessage comes
        /// from the encryption call, and callers treat any text in it as failure.
        /// </summary>
        internal string GetLicenceHash(string Source, out string ErrorMessage)
        {
            ErrorMessage = string.Empty;
            byte[] password = MyCryptography.Get8byte(MyCryptography.GetHashSHA1(Source, "Windows-1250"), 8);
            return MyUtility.ByteToHex(Encoding.Default.GetBytes(MyCryptography.EncryptTextByRijndaelAlg(MyUtility.ByteToHex(password), IntVariables.staticPassword, ref ErrorMessage)));
        }

        public string CreateLicence(string Licence, string Password)
        {
            return string.Empty;
        }

        public bool WriteLicence(string LicenceFile,  string Password, out string ErrorMessage)
        {
            ErrorMessage = string.Empty;
            
            // The comparison is exact and case-sensitive; the licence file must already exist
            // because it is rewritten in place.
            if (IntVariables.staticPassword != Password) { ErrorMessage = "Wrong password!"; return false; }
            if (!File.Exists(LicenceFile)) { ErrorMessage = "Licence file doesn't exists!"; return false; }

            
            XmlDocument newXml = new XmlDocument(); 

            try
            {
                // Any existing checksum is removed first, so the hash covers the same content that
                // CheckLicence(XmlDocument) hashes after stripping the element.
                newXml.Load(LicenceFile);
                // odstranim element checksum
                MyUtility.RemoveElement(ref newXml, string.Empty, "checksum");

                //musim zjistit co ma byt checksum
                string checksum = GetLicenceHash(newXml.OuterXml, out ErrorMessage);
                if (!string.IsNullOrEmpty(ErrorMessage)) { return false; }
                if (string.IsNullOrEmpty(checksum)) { ErrorMessage = "Internal error: Wrong checkksum!"; return false; }

                //pridam checksum element
                MyUtility.AddElement(ref newXml,"checksum", checksum, false);

                
                //ulozeni do souboru
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                settings.Encoding = Encoding.GetEncoding("Windows-1250");
                settings.NamespaceHandling = NamespaceHandling.OmitDuplicates;
                settings.ConformanceLevel = ConformanceLevel.Document;
                settings.OmitXmlDeclaration = false;
                settings.NewLineOnAttributes = false;
                settings.NewLineHandling = NewLineHandling.None;

                // Overwrites the licence file itself, indented with tabs and encoded as
                // Windows-1250.
                XmlWriter writer1 = XmlWriter.Create(LicenceFile, settings);
                newXml.WriteTo(writer1);
                writer1.Close();
                return true;

            }
            catch (Exception ex) { ErrorMessage = ex.ToString(); }
            return false;
        }

        /// <summary>
        /// Writes to any path, but CheckLicence only finds the result when it is named
        /// licenceComp.xml in the licence file's directory.
        /// </summary>
        public bool WriteLicenceForComputer(string LicenceFile, string Password, string ComputerName, out string ErrorMessage)
        {
            ErrorMessage = string.Empty;

            if (IntVariables.staticPassword != Password) { ErrorMessage = "Wrong password!"; return false; }
            if(string.IsNullOrEmpty(ComputerName)) { ErrorMessage = "Wrong ComputerName!"; return false; }

            XmlDocument newXml = new XmlDocument();

            try
            {
                // A name containing XML markup characters makes LoadXml throw, which the catch
                // turns into ErrorMessage.
                newXml.LoadXml(string.Format("<root><computerName>{0}</computerName></root>", ComputerName));

                //musim zjistit co ma byt checksum
                string checksum = GetLicenceHash(ComputerName.ToUpper(), out ErrorMessage);
                // The checksum came from ComputerName.ToUpper() alone, not from this XML: "pc-01"
                // hashes as "PC-01", matching CheckLicence, which compares against
                // MachineName.ToUpper() and never reads the computerName element.
                if (!string.IsNullOrEmpty(ErrorMessage)) { return false; }
                if (string.IsNullOrEmpty(checksum)) { ErrorMessage = "Internal error: Wrong checkksum for ComputerName!"; return false; }

                //pridam checksum element
                MyUtility.AddElement(ref newXml, "checksum", checksum, false);


                //ulozeni do souboru
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "\t";
                settings.Encoding = Encoding.GetEncoding("Windows-1250");
                settings.NamespaceHandling = NamespaceHandling.OmitDuplicates;
                settings.ConformanceLevel = ConformanceLevel.Document;
                settings.OmitXmlDeclaration = false;
                settings.NewLineOnAttributes = false;
                settings.NewLineHandling = NewLineHandling.None;

                XmlWriter writer1 = XmlWriter.Create(LicenceFile, settings);
                newXml.WriteTo(writer1);
                writer1.Close();
                return true;

            }
            catch (Exception ex) { ErrorMessage = ex.ToString(); }
            return false;
        }



        /// <summary>
        /// Returns false when the licence file is missing, even if a valid licenceComp.xml exists,
        /// since that file is only looked for beside it.
        /// </summary>
        public bool CheckLicence(string LicenceFile)
        {
            if (!File.Exists(LicenceFile)) { return false; }

           
            XmlDocument xmlDocument = new XmlDocument(); 

            try
            {
                //pokud existuje licenceComp.xml a ten sedi k teto poctitaci, tak je ok a dalsi nekontroluji
                if (File.Exists(Path.Combine(Path.GetDirectoryName(LicenceFile), "licenceComp.xml")))
                {
                    string checksum = string.Empty;
                    string comp = string.Empty;
                    comp = System.Environment.MachineName;

                    XmlDocument xmlDocComp = new XmlDocument();
                    xmlDocComp.Load(Path.Combine(Path.GetDirectoryName(LicenceFile), "licenceComp.xml"));
                    // A match returns true without loading the main licence; a mismatch falls
                    // through to it, but a malformed licenceComp.xml throws into the catch and
                    // returns false.
                    if (!string.IsNullOrEmpty(comp) && xmlDocComp.DocumentElement != null
                        && xmlDocComp.DocumentElement.SelectSingleNode("checksum") != null && !string.IsNullOrEmpty(xmlDocComp.DocumentElement.SelectSingleNode("checksum").InnerText)
                        && xmlDocComp.DocumentElement.SelectSingleNode("checksum").InnerText == this.GetLicenceHash(comp.ToUpper(), out checksum))
                    {
                        return true;
                    }

                }

                xmlDocument.Load(LicenceFile);
                return CheckLicence(xmlDocument);
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Removes the checksum element from the passed document itself, so the caller's
        /// XmlDocument no longer holds it afterwards; the recomputed hash must equal the stored
        /// text exactly.
        /// </summary>
        public bool CheckLicence(XmlDocument xmlLicence)
        {
            string ErrorMessage = string.Empty;
            if (xmlLicence.DocumentElement == null) {  return false; }
            if (xmlLicence.DocumentElement.SelectSingleNode("checksum") == null) {  return false; }
            if (string.IsNullOrEmpty(xmlLicence.DocumentElement.SelectSingleNode("checksum").InnerText)) { return false; }
            
            
            string checksumOld = xmlLicence.DocumentElement.SelectSingleNode("checksum").InnerText;

            MyUtility.RemoveElement(ref xmlLicence, string.Empty, "checksum");

            //musim zjistit co ma byt checksum
            string checksumNew = GetLicenceHash(xmlLicence.OuterXml, out ErrorMessage);
            if (!string.IsNullOrEmpty(ErrorMessage)) { return false; }

            if(checksumOld == checksumNew) { return true; }
            return false;

        }

        /// <summary>
        /// Returns a langs document, adding each non-empty code through AddElement: the root/lang
        /// value first, then each other_langs/other_lang/lang; a missing file leaves it empty, and
        /// an exception keeps whatever was added before it.
        /// </summary>
        public XmlDocument GetLangs(string LicenceFile, bool ByCulture) {

            XmlDocument xmlLicence = new XmlDocument(); //nacitani licence
            XmlDocument vratit = new XmlDocument();
            vratit.LoadXml("<langs></langs>");

            string licenceLang = string.Empty;
            if (!File.Exists(LicenceFile)) { return vratit; }

            try
            {
                xmlLicence.Load(LicenceFile);

                // The main code is read from an element named root, while other_langs is read from
                // the document element whatever its name.
                licenceLang = MyUtility.GetStringXmlValue(xmlLicence.SelectSingleNode("root"), "lang");
                // With ByCulture, only the exact upper-case "CZ" is mapped to "CS"; other codes
                // pass through unchanged.
                if(ByCulture) { if (licenceLang == "CZ") {licenceLang = "CS"; } }
                if (!string.IsNullOrEmpty(licenceLang)) MyUtility.AddElement(ref vratit, "lang", licenceLang, false);

                foreach (XmlNode otherLangNode in xmlLicence.DocumentElement.SelectNodes("other_langs/other_lang"))
                {
                    licenceLang = MyUtility.GetStringXmlValue(otherLangNode.SelectSingleNode("lang"));
                    if (ByCulture) { if (licenceLang == "CZ") { licenceLang = "CS"; } }
                    if (!string.IsNullOrEmpty(licenceLang)) MyUtility.AddElement(ref vratit, "lang", licenceLang, false);

                }
            }
            catch {  }

            return vratit;
        }
    }
}
