namespace AMMTREST
{
    //
    // Program
    // @brief Entry point started by the alerting host as "AMMTREST.exe <report file name>".
    //
    public class Program
    {
        /// <summary>
        /// Send the report named by the first argument to Teams.
        /// </summary>
        /// <param name="args">args[0] : report file name in TempDir</param>
        /// <returns>result code of sendDataToTeamsMain</returns>
        public static int Main(string[] args)
        {
            return CTeamsReport.sendDataToTeamsMain(args.Length > 0 ? args[0] : null);
        }
    }
}
