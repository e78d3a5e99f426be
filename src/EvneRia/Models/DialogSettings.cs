/*
 * Holds the options for one analysis run as public mutable fields with default values:
 * credentials, which loads to include, tolerances for merging nodes and snapping, the output file
 * name and path, and the vertical axis.
 */
using System.Globalization;

namespace EvneRia.Models
{
    //Containing all the parameters required for conducting analysis
    public class DialogSettings
    {
        /// <summary>
        /// Credentials start as empty strings, not null, so they can be compared or joined before
        /// the user fills them in.
        /// </summary>
        public string username = "";
        public string token_ID = "";
        public bool launch_skyciv = true;
        public bool run_solver = false;
        public bool inc_fl = true;
        public bool inc_wl = true;
        public bool use_cont_memb = false;

        public bool inc_loads = true;

        //1mm
        public double con_mem_tol = double.Parse("0.001", CultureInfo.InvariantCulture);

        public bool repair_model = true;

        //Initial value
        public string filename = "Project 1";
        public string filepath = "/Revit/";

        public string vertical_axis = "Y";

        public double node_tol = 0.1;
        public double snap_tol = 1.0;
    }
}
