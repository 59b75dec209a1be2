/*
 * Client whose Address, and so its ToString, is the pipe name passed to the constructor, stored
 * exactly as given.
 */
namespace Gurock.SmartInspect.Router
{
    public class PipeClient : Client 
    {
        #region Fields

        private string m_PipeName;
        
        #endregion

        #region Constructors

        public PipeClient(string pipeName)
        {
            m_PipeName = pipeName;
        }

        #endregion

        #region Properties

        public override string Address
        {
            get 
            {
                return m_PipeName;
            }
        }

        #endregion
    }
}
