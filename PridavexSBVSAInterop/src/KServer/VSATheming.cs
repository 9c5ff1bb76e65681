/*
 * Picks the theme name for the current request. VSA versions below 5.9 get the default "0". Newer
 * versions read the name kept in RequestStorage; when that is empty, the name is loaded from
 * partnerPref for partition 1 and stored back. The version comes from VSAVersion, which caches it
 * statically, so only the theme query repeats when the storage is empty.
 */
namespace Pridavex.SB.VSAInterop.KServer
{
    using System.Data.SqlClient;
    using Pridavex.SB.VSAInterop.DB;

    /// <summary>
    /// Helper class for retrieving Templates theme values.
    /// </summary>
    public class VSATheming
    {
        private const string DefaultTheme = "0";
        private VSATheming() { }

        /// <summary>
        /// Retrieves the current name of the selected theme.
        /// </summary>
        /// <returns>The name the current theme (e.g., 0, 1, 6).</returns>
        public static string GetSelectedThemeName()
        {
            System.Version version = VSAVersion.GetVSAVersion();

            if (version < new System.Version(5, 9))
            {
                return VSATheming.DefaultTheme;
            }
            else
            {
                string selectedThemeName =
                    System.Convert.ToString(Pridavex.Utility.RequestStorage.GetItem(
                                 "VSATheming.SelectedTheme"));

                // ISNULL turns a NULL colorPalate into "0". If the scalar comes back empty, the
                // empty name is stored as is and, being empty, makes the next call query again.
                if ( string.IsNullOrEmpty( selectedThemeName ) )
                {
                    string query = @"SELECT ISNULL(colorPalate, '0') FROM partnerPref WHERE partitionId = @partitionId";

                    selectedThemeName = System.Convert.ToString(GenericClient.ExecuteScalar(
                                            new SqlCommand( query ) {
                                                Parameters =
                                                { new SqlParameter( "partitionId", 1 ) }
                                            }
                                        ));

                    Pridavex.Utility.RequestStorage.SetItem(
                                 "VSATheming.SelectedTheme",
                                 selectedThemeName);
                }

                return selectedThemeName;
            }
        }
    }

}
