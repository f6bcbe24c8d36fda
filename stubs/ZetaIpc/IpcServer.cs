// Stand-in for the ZetaIpc package (local inter-process messaging over HTTP), which is not served here.
// The manager only creates the server object and never starts it, so this holds the constructor alone.

namespace ZetaIpc.Runtime.Server
{
    public class IpcServer
    {
        public IpcServer()
        {
        }
    }
}
