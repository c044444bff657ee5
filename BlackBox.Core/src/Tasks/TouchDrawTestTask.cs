/*
 * Touch draw test whose behaviour comes entirely from BaseDrawTestTask; it only passes on the name
 * and run limit.
 */
namespace BlackBox.Core.Tasks
{
    public class TouchDrawTestTask : BaseDrawTestTask
    {
        public TouchDrawTestTask(string name, int runLimit) : base(name, runLimit)
        {
        }
    }
}
