/*
 * Draw-test panel whose only addition to BaseDrawTestPanel is naming PenDrawTestTask as its owned
 * task type.
 */
using System;

namespace BlackBox.Gui
{
    internal class PenDrawTestPanel : BaseDrawTestPanel
    {
        public PenDrawTestPanel()
        {
        }

        public override System.Type OwnedTaskType
        {
            get { return typeof(Core.Tasks.PenDrawTestTask); }
        }
    }
}
