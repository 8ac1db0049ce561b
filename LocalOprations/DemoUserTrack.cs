/*
 * Stores small values as DPAPI-encrypted text files at paths from PathHelper: two text values
 * under the SOM and SOD paths, and an integer counter. Every method catches all exceptions. After
 * a failure, writers do nothing, the text readers return null and the counter reader returns 0.
 */
using System;
using CommonAPI;

namespace LocalOprations
{
    public static class DemoUserTrack
    {
        public static void DemoUserIDMailSave(string plainText)
        {
            try
            {
                System.IO.File.WriteAllText(PathHelper.GetSOPath("SOM", "CD.txt"), DpapiEncryption.Encrypt(plainText));

            }
            catch (Exception ex)
            {
            }
        }

        public static void DemoUserIdDriveSave(string plainText)
        {
            try
            {
                System.IO.File.WriteAllText(PathHelper.GetSOPath("SOD", "CD.txt"), DpapiEncryption.Encrypt(plainText));
            }
            catch (Exception ex)
            {
            }
        }
        public static string DemoUserIdMailRetrive()
        {
            try
            {
                // A first read with no file creates it holding an encrypted "Empty", so later
                // reads return the same value from disk.
                var path = PathHelper.GetSOPath("SOM", "CD.txt");

                // If file doesn't exist, store an encrypted "Empty" value and return it
                if (!System.IO.File.Exists(path))
                {
                    var emptyValue = "Empty";
                    var encrypted = DpapiEncryption.Encrypt(emptyValue);
                    System.IO.File.WriteAllText(path, encrypted);
                    return emptyValue;
                }

                // Decrypt throws for text protected under another Windows user, which ends in the
                // null return.
                var cipher = System.IO.File.ReadAllText(path);
                return DpapiEncryption.Decrypt(cipher);
            }
            catch (Exception ex)
            {
            }
            return null;
        }



        public static string DemoUserIdDriveRetrive()
        {
            try
            {
                // Same behavior as DemoUserIdMailRetrive, with the branches reversed, for the SOD
                // path.
                var path = PathHelper.GetSOPath("SOD", "CD.txt");
                if (System.IO.File.Exists(path))
                {
                    var cipher = System.IO.File.ReadAllText(path);

                    return DpapiEncryption.Decrypt(cipher);
                }
                else
                {
                    var emptyValue = "Empty";
                    var encrypted = DpapiEncryption.Encrypt(emptyValue);
                    System.IO.File.WriteAllText(path, encrypted);
                    return emptyValue;
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        public static void DemoFileCSave(int count)
        {
            try
            {
                var path = PathHelper.GetDemoFileCount();
                // The counter is stored as its decimal text, encrypted; for example, 7 is written
                // as the ciphertext of "7".
                string cipher = DpapiEncryption.Encrypt(count.ToString());
                System.IO.File.WriteAllText(path, cipher);
            }
            catch (Exception ex)
            {
            }
        }

        public static int DemoFileCRetrive()
        {
            try
            {
                var path = PathHelper.GetDemoFileCount();
                if (System.IO.File.Exists(path))
                {
                    string cipher = System.IO.File.ReadAllText(path);

                    if (string.IsNullOrWhiteSpace(cipher))
                        return 0;

                    // Missing, blank, undecryptable or non-numeric content all give 0, so a
                    // damaged file resets the count that DemoLimitManager starts from.
                    if (int.TryParse(DpapiEncryption.Decrypt(cipher), out int value))
                        return value;
                }
            }
            catch (Exception ex)
            {
            }
            return 0;
        }

    }
}
