/*
 * Checks that the controller holds production data. The value read from the SORAKA production date
 * setting picks which settings are checked: below 6 it needs the FPGA production date, otherwise
 * both the CXCCH revision and the CXC production date. A failed read or a missing value fails the
 * task.
 */
using System;
using Durian.Interop.TouchScreen;

namespace BlackBox.Core.Tasks
{
    // Check Production Dates, some lines are missing these value
    // The tester may skip this check.
    //
    internal class CheckProductionDatesTask : AbstractTask
    {
        public CheckProductionDatesTask(string name, int RunLimit) : base(name, RunLimit) { }

        protected override void Execute()
        {
            RaiseStartEvent();

            uint FPGA_Date = 0;
            uint CXCch_Date = 0;
            uint uiModelRev = 0;
            // uiModelRev holds the SORAKA setting read here and only chooses the branch. Example:
            // 5 takes the FPGA path, while 6 or more takes the CXCCH path.
            if (TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.SORAKA,  ChildNode.SETTING_SORAKA_PROD_DATE, out uiModelRev))
            {
                // Archer SP3 or older controller
                if (uiModelRev < 6)
                {
                    if (TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.FPGA, ChildNode.SETTING_FPGA_PRODUCTIONDATE, out FPGA_Date))
                    {
                        // On this path both 0 and UInt32.MaxValue count as not set.
                        if (FPGA_Date != 0 && FPGA_Date != UInt32.MaxValue)
                        {
                            RaiseCompletedEvent(TaskResult.PASSED);
                            return;
                        }
                    }
                }
                else // Newer controllers
                {
                    if (TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.CXCCH, ChildNode.SETTING_REVISION, out CXCch_Date))
                    {
                        if (TouchScreenInterop.NW_GetSetting32(Device.Id, false, ParentNode.CXCCH, ChildNode.SETTING_CXC_PROD_DATE, out FPGA_Date))
                        {
                            // CXCch_Date holds the CXCCH revision and FPGA_Date holds the CXC
                            // production date. On this path only zero counts as not set.
                            if (CXCch_Date != 0 && FPGA_Date != 0)
                            {
                                RaiseCompletedEvent(TaskResult.PASSED);
                                return;
                            }
                        }
                    }
                }
            }
            
            // Reached when the SORAKA read fails, or when the chosen branch finds a failed read or
            // a value that is not set.
            RaiseCompletedEvent(TaskResult.FAILED);
        }
    }
}
