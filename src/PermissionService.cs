/*
 * Holds a TokkenHandler, a LogGenerator and a CExecutionHandlerForBackend received at
 * construction, each kept in its own private field for the class's members.
 */
using CommonAPI;
using LocalOprations;

namespace MOCommunicator
{
    public class PermissionService
    {
        private TokkenHandler m_objTokenHandler;
        private LogGenerator m_objLogger = null;
        private CExecutionHandlerForBackend m_CExeHandler;
        public PermissionService(TokkenHandler objTokenHandler, LogGenerator logger, CExecutionHandlerForBackend CExeHandler)
        {
            m_objLogger = logger;
            m_objTokenHandler = objTokenHandler;
            m_CExeHandler = CExeHandler;
        }
    }
}
