/*
 * Supplies the credentials for a KNX IP Secure tunnel. Built with only a password, it returns user
 * ID 2 and the hash of that password, with no device authentication hash. Built with a keyring
 * file, it uses the password to derive an AES key and takes an IV from the keyring's Created
 * attribute. It then finds the device by serial number and the tunnelling interface whose Host is
 * that device's address, and decrypts and hashes the interface password and the device
 * authentication code.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace NKnxUpdateV4Lib
{
    public class CSecureSettings
    {
        private static log4net.ILog mLogger = log4net.LogManager.GetLogger(typeof(CSecureSettings));

        /// <summary>
        /// Null when the password-only constructor was used, which selects the path without a
        /// keyring.
        /// </summary>
        private readonly String? mzKeyringFile;
        private readonly String mzPassword;

        public CSecureSettings(String zKeyringFile, String zPassword)
        {
            mzKeyringFile = zKeyringFile;
            mzPassword = zPassword;
        }

        public CSecureSettings(String zPassword)
        {
            mzPassword = zPassword;
        }

        // Benutzer-ID, Hash des Benutzerpassworts und Hash des Geräteauthentifizierungscodes (nur mit Schlüsselbund)
        public (byte uUserId, byte[] aUserPasswordHash, byte[]? aDeviceAuthenticationHash) tfnGetCredentials(String zSerialNumber)
        {
            if (mzKeyringFile is null)
            {
                return (2, CKnxSecure.afnPasswordHash(mzPassword, CKnxSecure.zUserPasswordSalt), null);
            }

            XElement cKeyring = XDocument.Load(mzKeyringFile).Root!;
            // PBKDF2 with SHA-256, 65536 iterations and 16 output bytes, the length of an AES-128
            // key.
            byte[] aKey = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(mzPassword), Encoding.ASCII.GetBytes("1.keyring.ets.knx.org"), 65536, HashAlgorithmName.SHA256, 16);
            // One IV serves every value in the file: the first 16 bytes of the SHA-256 of the
            // Created attribute text.
            byte[] aIv = SHA256.HashData(Encoding.UTF8.GetBytes((String)cKeyring.Attribute("Created")!))[..16];

            // Colons are removed from the keyring serial and case is ignored, so "00FA:10203040"
            // matches "00fa10203040".
            XElement? cDevice = cKeyring.Descendants().FirstOrDefault(e => e.Name.LocalName == "Device" && ((String?)e.Attribute("SerialNumber"))?.Replace(":", "").Equals(zSerialNumber, StringComparison.OrdinalIgnoreCase) == true);
            // Interfaces are searched only among direct children of the root, while devices may
            // sit at any depth.
            XElement? cInterface = cKeyring.Elements().FirstOrDefault(e => e.Name.LocalName == "Interface" && (String?)e.Attribute("Type") == "Tunneling" && (String?)e.Attribute("Host") == (String?)cDevice?.Attribute("IndividualAddress"));
            if (cDevice is null || cInterface is null)
            {
                mLogger.Warn("Schlüsselbund enthält kein Gateway mit Seriennummer " + zSerialNumber);
                throw new Exception("GatewayScanInvalidSerialnumber");
            }

            String zUserPassword = zfnDecrypt((String)cInterface.Attribute("Password")!, aKey, aIv);
            String zAuthentication = zfnDecrypt((String)cDevice.Attribute("Authentication")!, aKey, aIv);
            // A missing UserID attribute falls back to 2, the same as the password-only path.
            return ((byte)((Int32?)cInterface.Attribute("UserID") ?? 2), CKnxSecure.afnPasswordHash(zUserPassword, CKnxSecure.zUserPasswordSalt), CKnxSecure.afnPasswordHash(zAuthentication, CKnxSecure.zDeviceAuthenticationSalt));
        }

        // Klartext ohne die ersten 8 Bytes und ohne das Padding, dessen Länge im letzten Byte steht
        private static String zfnDecrypt(String zValue, byte[] aKey, byte[] aIv)
        {
            using Aes cAes = Aes.Create();
            cAes.Key = aKey;
            byte[] aPlain = cAes.DecryptCbc(Convert.FromBase64String(zValue), aIv, PaddingMode.None);
            // Padding is removed by hand, hence PaddingMode.None. For example, 32 decrypted bytes
            // ending in 8 give 16 characters from offset 8. Math.Max keeps the length at 0 when
            // the last byte exceeds what remains, and Latin1 maps each byte to one character.
            return Encoding.Latin1.GetString(aPlain, 8, Math.Max(0, aPlain.Length - 8 - aPlain[^1]));
        }
    }
}
