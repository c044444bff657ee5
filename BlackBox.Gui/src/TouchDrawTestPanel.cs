/*
 * Like the pen variant, but ties the shared draw-test panel to TouchDrawTestTask through
 * OwnedTaskType.
 */
using System;

namespace BlackBox.Gui
{
    internal class TouchDrawTestPanel : BaseDrawTestPanel
    {
        public TouchDrawTestPanel()
        {
        }

        public override System.Type OwnedTaskType
        {
            get { return typeof(Core.Tasks.TouchDrawTestTask); }
        }
    }
}
