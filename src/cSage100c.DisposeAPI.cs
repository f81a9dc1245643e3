/*
 * Calls Terminar on the static App_100c, if one is set.
 */
using System.Data.SqlClient;


namespace MivaLin
{
    public partial class cSage100c
    {
        public static void pDisposeAPI()
        {
            // When null, the call is skipped.
            if (App_100c != null)
                App_100c.Terminar();
        }
    }
}
