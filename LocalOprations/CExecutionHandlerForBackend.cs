/*
 * Reads a job's execution status through XmlExecutionStatusService and, while that status is
 * Paused or Pausing, holds the calling thread in a polling loop until another writer moves the job
 * on. The job id and the status service are fixed at construction and shared by both reading
 * methods.
 */
using CommonAPI;
using System;

namespace LocalOprations
{
    public class CExecutionHandlerForBackend
    {
        string m_JobId = "";
        XmlExecutionStatusService m_ExeServiceobj;
        public CExecutionHandlerForBackend(XmlExecutionStatusService objExeService,String JobId)
        {
            this.m_JobId = JobId;
            this.m_ExeServiceobj = objExeService;
        }
        public StatusEnum GetCurrentJobStatus()
        {
            StatusEnum status = StatusEnum.Unknown;
            try
            {
                // If Read returns null, reading .Status throws; the empty catch then leaves status
                // at Unknown.
                status = m_ExeServiceobj.Read(this.m_JobId).Status;
                if (StatusEnum.Paused == status || StatusEnum.Pausing == status)
                {
                    HandlePause();
                    status = m_ExeServiceobj.Read(this.m_JobId).Status;
                }

            }
            catch (Exception ex)
            {
            }
            return status;
        }
        public void UpdateCurrentJobStatus(StatusEnum objStatusEnum)
        {

        }
        private void HandlePause()
        {
            try
            {
                StatusEnum eCurrentStatus;
                // Example: a Pausing job is rewritten as Paused and re-read every 5000 ms; once
                // another process sets Running, the loop ends and GetCurrentJobStatus re-reads and
                // returns Running.
                do
                {
                    ExecutionStatus status = new ExecutionStatus();
                    status.Status = StatusEnum.Paused;
                    m_ExeServiceobj.Update(this.m_JobId, status);
                    eCurrentStatus = StatusEnum.Unknown;
                    System.Threading.Thread.Sleep(5000);
                    eCurrentStatus = m_ExeServiceobj.Read(this.m_JobId).Status;

                } while (StatusEnum.Paused == eCurrentStatus || StatusEnum.Pausing == eCurrentStatus);

            }
            catch (Exception ex)
            {
            }
        }

    }
}
