/*
 * Carries a finished funnel's index and whether it passed; both values are set once, in the
 * constructor.
 */
using System;

namespace BlackBox.Core.Tasks {
  public sealed class FunnelCompletedEventArgs : System.EventArgs {
    public FunnelCompletedEventArgs(int funnelIndex, bool funnelPassed) {
      Index = funnelIndex;
      Passed = funnelPassed;
    }
    public int Index { get; private set; }
    public bool Passed { get; private set; }
  }
}
