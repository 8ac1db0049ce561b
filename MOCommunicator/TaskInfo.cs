/*
 * Plain data holder pairing a task's Id with its Subject.
 */
namespace MOCommunicator
{
    public class TaskInfo
    {
        public string Id { get; set; }
        public string Subject { get; set; }

    }
}
