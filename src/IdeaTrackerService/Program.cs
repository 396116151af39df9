/*
 * Entry point that hands a new ITSService to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace IdeaTrackerService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run( new ITSService() );
        }
    }
}
