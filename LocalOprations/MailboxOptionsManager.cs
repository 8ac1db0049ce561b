/*
 * Saves and loads one job's MailboxOptions as XML in mailboxOpt.xml, inside the config\job_{jobId}
 * folder under the application base directory. Both methods resolve the folder through
 * GetJobFolder, which creates it if absent, so even a read leaves the folder behind.
 */
using LocalOprations;
using System;
using System.IO;
using System.Xml.Serialization;

public class MailboxOptionsManager
{
    private string GetJobFolder(Guid jobId)
    {
        // Interpolating the Guid uses its default 36-character hyphenated form.
        string folder = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config"), $"job_{jobId}");
        if (!Directory.Exists(folder))
        {
            Directory.CreateDirectory(folder);
        }

        return folder;
    }
    private const string FileName = "mailboxOpt.xml";

    public void Update(Guid jobId, MailboxOptions options)
    {
        string folder = GetJobFolder(jobId);
        string path = Path.Combine(folder, FileName);

        XmlSerializer serializer = new XmlSerializer(typeof(MailboxOptions));
        using (FileStream stream = new FileStream(path, FileMode.Create))
        {
            serializer.Serialize(stream, options);
        }
    }

    public MailboxOptions Read(Guid jobId)
    {
        string folder = GetJobFolder(jobId);
        string path = Path.Combine(folder, FileName);

        // A missing file gives null rather than default options, so callers must handle null.
        if (!File.Exists(path))
            return null;

        XmlSerializer serializer = new XmlSerializer(typeof(MailboxOptions));
        using (FileStream stream = new FileStream(path, FileMode.Open))
        {
            return (MailboxOptions)serializer.Deserialize(stream);
        }
    }
}
