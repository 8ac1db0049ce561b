/*
 * Four XML-serializable flags that MailboxOptionsManager saves for each job.
 */
using System;

namespace LocalOprations
{
    [Serializable]
    public class MailboxOptions
    {
        public bool Mail { get; set; }
        public bool Contacts { get; set; }
        public bool Tasks { get; set; }
        public bool Calendar { get; set; }
    }
}
