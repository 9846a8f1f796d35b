/*
 * Launch parameters for several source ranges, also carrying the worksheet range passed in when
 * they are built.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace MiteFen {
	class MultiLaunch : LaunchParams {
		#region Properties

		public FastRange CurrentWorksheet { get; private set; }

		#endregion

		public MultiLaunch(LaunchType launchType, FastRangeStore sources, FastRange currentWorksheet) {
			LaunchType = launchType;
			Sources = sources;
			CurrentWorksheet = currentWorksheet;
		}
	}
}
