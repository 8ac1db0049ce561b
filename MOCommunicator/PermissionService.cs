/*
 * Holds a token handler, a logger and a backend execution handler. The constructor stores each of
 * them in a field. No member shown here reads those fields yet, so the class keeps no other state.
 */
using CommonAPI;
using RestSharp;
using System.Net.Http.Json;
using System.Text.Json;
using static MOCommunicator.TokkenHandler;
using LocalOprations;
using Microsoft.Exchange.WebServices.Data;
using System.Security.Cryptography;



namespace MOCommunicator
{
    public class PermissionService
    {
        TokkenHandler m_objTokenHandler;
        LogGenerator m_objLogger;
        CExecutionHandlerForBackend m_CExeHandler;

        public PermissionService(TokkenHandler objTokenHandler, LogGenerator logger, CExecutionHandlerForBackend CExeHandler)
        {
            m_objLogger = logger;
            m_objTokenHandler = objTokenHandler;
            m_CExeHandler = CExeHandler;
        }


    }
}
