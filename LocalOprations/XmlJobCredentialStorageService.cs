using CommonAPI;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace LocalOprations
{
    /// <summary>
    /// Stores each job's source and destination credentials in their own file, with every field
    /// encrypted through DpapiEncryption.
    /// </summary>
    public class XmlJobCredentialStorageService
    {
        /// <summary>
        /// Saves source and destination credentials to a location strictly based on the provided JobId.
        /// </summary>
        public void SaveCredentials(string jobId, Credential source, Credential destination)
        {
            try
            {
                // Get the path from PathHelper using the jobId
                string filePath = PathHelper.GetCredFilePath(jobId);

                // Create the wrapper object
                JobCredentialWrapper wrapper = new JobCredentialWrapper
                {
                    Source = EncryptCredential(source),
                    Destination = EncryptCredential(destination)
                };

                // Serialize the object to the specific file path
                XmlSerializer serializer = new XmlSerializer(typeof(JobCredentialWrapper));
                // Overwrites any previous credentials for the job; errors are only printed to the
                // console, so callers cannot tell that saving failed.
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    serializer.Serialize(writer, wrapper);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error saving credentials for job {jobId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Retrieves credentials for a specific JobId by accessing the exact file path from PathHelper.
        /// </summary>
        /// <param name="jobId">The unique identifier of the job.</param>
        /// <returns>A Tuple containing Source and Destination Credentials, or (null, null) if missing.</returns>
        public (Credential source, Credential destination) GetCredentials(string jobId)
        {
            try
            {
                string filePath = PathHelper.GetCredFilePath(jobId);

                // A missing file yields (null, null), the same result as a read or decrypt
                // failure.
                if (!File.Exists(filePath))
                {
                    return (null, null);
                }

                XmlSerializer serializer = new XmlSerializer(typeof(JobCredentialWrapper));
                using (StreamReader reader = new StreamReader(filePath))
                {
                    var wrapper = (JobCredentialWrapper)serializer.Deserialize(reader);

                    // Decrypt the loaded credentials before returning
                    return (DecryptCredential(wrapper.Source), DecryptCredential(wrapper.Destination));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error retrieving credentials for job {jobId}: {ex.Message}");
                return (null, null);
            }
        }

        #region Encryption Helpers

        /// <summary>
        /// Builds a new object so the caller's plaintext credential is left unchanged; a null
        /// credential throws and is caught by the caller's handler.
        /// </summary>
        private Credential EncryptCredential(Credential credential)
        {
            return new Credential
            {
                TenantId = DpapiEncryption.Encrypt(credential.TenantId),
                ClientId = DpapiEncryption.Encrypt(credential.ClientId),
                ClientSecret = DpapiEncryption.Encrypt(credential.ClientSecret)
            };
        }

        private Credential DecryptCredential(Credential credential)
        {
            return new Credential
            {
                TenantId = DpapiEncryption.Decrypt(credential.TenantId),
                ClientId = DpapiEncryption.Decrypt(credential.ClientId),
                ClientSecret = DpapiEncryption.Decrypt(credential.ClientSecret)
            };
        }

        #endregion
    }
}
