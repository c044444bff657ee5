/*
 * Pen draw test whose behaviour comes entirely from BaseDrawTestTask; it only passes on the name
 * and run limit.
 */
using Durian.Interop.TouchScreen;
using System.Drawing.Imaging;
using BlackBox.Core;
using BlackBox.Core.AppSettings;

namespace BlackBox.Core.Tasks
{
    public class PenDrawTestTask : BaseDrawTestTask
    {
        public PenDrawTestTask(string name, int runLimit) : base(name, runLimit)
        {
        }
    }
}
