/*
 * Keeps a list of credentials in one XML file per domain role, with TenantId, ClientId,
 * ClientSecret and Domain each DPAPI-encrypted on disk and Id kept as plain text. ReadAll
 * deserializes the file and decrypts each entry. Write and Remove both start from ReadAll, change
 * the decrypted list in memory, re-encrypt every entry and overwrite the whole file. Two
 * credentials count as the same when TenantId, ClientId and ClientSecret all match; Domain and Id
 * are not compared.
 */
using CommonAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace LocalOprations
{
    public class CredentialXmlRepository
    {
        /// <summary>
        /// Selects which file PathHelper returns, so each role has its own credential list.
        /// </summary>
        private EnumDomainRole m_DomainRole;
        public CredentialXmlRepository(EnumDomainRole enumDomainRole)
        {
            m_DomainRole = enumDomainRole;
        }

        // Encrypt credential before saving
        private Credential EncryptCredential(Credential credential)
        {
            // Builds a new object instead of changing the argument, so the caller's plain-text
            // copy stays readable. Blank fields come back unchanged, because DpapiEncryption
            // passes null or whitespace through.
            return new Credential
            {
                TenantId = DpapiEncryption.Encrypt(credential.TenantId),
                ClientId = DpapiEncryption.Encrypt(credential.ClientId),
                ClientSecret = DpapiEncryption.Encrypt(credential.ClientSecret),
                Domain = DpapiEncryption.Encrypt(credential.Domain),
                Id = credential.Id

            };
        }

        // Decrypt credential after loading
        private Credential DecryptCredential(Credential credential)
        {
            // Throws if any field is not valid Base64 or was protected under another Windows user,
            // since the DPAPI scope is CurrentUser; ReadAll catches this for each entry.
            return new Credential
            {
                TenantId = DpapiEncryption.Decrypt(credential.TenantId),
                ClientId = DpapiEncryption.Decrypt(credential.ClientId),
                ClientSecret = DpapiEncryption.Decrypt(credential.ClientSecret),
                Domain = DpapiEncryption.Decrypt(credential.Domain),
                Id = credential.Id
            };
        }
        /// <summary>
        /// Returns decrypted credentials. Entries that fail to decrypt are skipped; a missing file
        /// gives an empty list and an unreadable one throws.
        /// </summary>
        public List<Credential> ReadAll()
        {
            List<Credential> credentials = new List<Credential>();
            List<Credential> decryptedCredentials = new List<Credential>();
            try
            {
                string filePath = PathHelper.GetO365CredFactoryPath(m_DomainRole);
                if (!File.Exists(filePath))
                    return new List<Credential>();

                var serializer = new XmlSerializer(typeof(List<Credential>));
                // FileMode.Open throws if the file vanished after the Exists check, and the outer
                // catch rethrows it.
                using (var fs = new FileStream(filePath, FileMode.Open))
                {
                    credentials = (List<Credential>)serializer.Deserialize(fs);
                }

                for (int iIndex = 0; iIndex < credentials.Count; iIndex++)
                {
                    try
                    {
                        decryptedCredentials.Add(DecryptCredential(credentials[iIndex]));
                    }
                    catch (Exception ex)
                    {

                    }
                }

            }
            catch (Exception)
            {
                throw;
            }
            return decryptedCredentials;
        }

        public void Write(Credential credential)
        {
            try
            {
                string filePath = PathHelper.GetO365CredFactoryPath(m_DomainRole);
                List<Credential> credentials = ReadAll();
                List<Credential> encryptedCredentials = new List<Credential>();


                // Example: a stored entry with the same tenant, client id and secret but a
                // different Domain still counts as present, so the call returns without writing.
                if (credentials.Find(x =>
                x.TenantId == credential.TenantId &&
                x.ClientId == credential.ClientId &&
                x.ClientSecret == credential.ClientSecret) != null)
                {
                    return;
                }
                for (int iIndex = 0; iIndex < credentials.Count; iIndex++)
                {
                    try
                    {
                        // Entries that fail to encrypt are dropped from the list written below.
                        encryptedCredentials.Add(EncryptCredential(credentials[iIndex]));
                    }
                    catch (Exception ex)
                    {

                    }
                }
                // Reassigning the parameter only changes the local reference; the caller's object
                // is not encrypted.
                credential = EncryptCredential(credential);
                encryptedCredentials.Add(credential);

                var serializer = new XmlSerializer(typeof(List<Credential>));
                // FileMode.Create truncates the file, so entries left out of encryptedCredentials
                // are lost from disk.
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    serializer.Serialize(fs, encryptedCredentials);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public bool Remove(Credential credential)
        {
            try
            {
                var credentials = ReadAll();
                // Matching uses the decrypted values and the same three fields as Write; only the
                // first match is removed.
                var match = credentials.FirstOrDefault(x =>
                    x.TenantId == credential.TenantId &&
                    x.ClientId == credential.ClientId &&
                    x.ClientSecret == credential.ClientSecret);

                if (match == null)
                    return false;

                credentials.Remove(match);
                SaveAll(credentials);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including an unreadable file in ReadAll or a failed save, reports
                // false, the same as finding no match.
                return false;
            }
        }

        private void SaveAll(List<Credential> credentials)
        {
            try
            {
                string filePath = PathHelper.GetO365CredFactoryPath(m_DomainRole);
                var serializer = new XmlSerializer(typeof(List<Credential>));
                // Unlike Write, one entry that fails to encrypt aborts the whole save before the
                // file is opened, so the old file stays as it was.
                List<Credential> encryptedCredentials = credentials.Select(x => EncryptCredential(x)).ToList();
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    serializer.Serialize(fs, encryptedCredentials);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
