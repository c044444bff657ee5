// Part of the stand-in for the controller board's native driver library (see SimulatedDevice.cs and
// SimulatedModules.cs): the draw test module. While it runs it hears the y lines of the input file itself, from the
// top and whatever the report modes (SimulatedTouches.cs), and judges every stroke against the funnels of its
// settings, as plainly as the panel draws them:
// - Device coordinates 0..32767 span the active area, nActiveAreaX x nActiveAreaY mm (the device's
//   VALID_RESOLUTION_X/Y when both are 0).
// - Funnel i (0..18; judged when bit i of nMask is set) is centred at x = (i + 1) / 20 of the width and reaches from
//   the top to a third of the height. Down to fFunnelHeight1 of the height it is narrow, with a half-width of
//   fFunnelWidth1 (funnels 0, 18), fFunnelWidth2 (1, 2, 16, 17) or fFunnelWidth3 (the rest) plus fFunnelExtensible mm;
//   below that its half-width is fFunnelWidthLower plus fFunnelExtensible mm.
// - A stroke is one contact's packets from down (status 1) to up (status 3). It belongs to the funnel whose centre
//   is nearest its highest point, and is correct when that point lies in the funnel's narrow part and every point
//   of the stroke above a third of the height lies within the funnel's half-width at its height.
// - A funnel's state is that of its last stroke (reported through the funnel callback); Clear and Reset forget them.
//   The test passes (CheckIfPass) when every judged funnel is correct.
// The module starts in ADJUST_MODE and keeps the mode it is changed to; FINISH_MODE completes it with the input's
// code (`module DrawTest <code>`, default 0) when it passes or is bypassed, else with 1.
using System;
using System.Collections.Generic;
using System.Drawing;
using Durian.Interop.DrawTest;
using Durian.Interop.TouchScreen;

namespace Durian.Simulation
{
    internal sealed class SimulatedDrawTest
    {
        public const uint NotPassed = 1;
        private const int FunnelCount = 19;
        private const float Full = 32767;

        private readonly SimulatedDevice device;
        private readonly DrawTestSettings settings;
        private readonly DrawTestFunnelStatusCallback funnelStatus;
        private readonly DrawTestClearCallback clear;
        private readonly SizeF activeArea;
        private readonly Dictionary<byte, List<PointF>> strokes = new Dictionary<byte, List<PointF>>();
        private readonly DrawTestState?[] funnels = new DrawTestState?[FunnelCount];
        private readonly float[] rotation = new float[2];
        public volatile bool Bypass;

        private volatile ModuleRun run;

        public SimulatedDrawTest(SimulatedDevice device, DrawTestSettings settings, DrawTestFunnelStatusCallback funnelStatus, DrawTestClearCallback clear)
        {
            this.device = device;
            this.settings = settings;
            this.funnelStatus = funnelStatus;
            this.clear = clear;
            if (settings.nActiveAreaX == 0 && settings.nActiveAreaY == 0)
            {
                ushort x, y;
                TouchScreenInterop.NW_GetSetting16(device.Id, false, ParentNode.TOUCH_SCREEN_SEETINGS_CALIBRATION, ChildNode.VALID_RESOLUTION_X, out x);
                TouchScreenInterop.NW_GetSetting16(device.Id, false, ParentNode.TOUCH_SCREEN_SEETINGS_CALIBRATION, ChildNode.VALID_RESOLUTION_Y, out y);
                activeArea = new SizeF(x, y);
            }
            else
            {
                activeArea = new SizeF(settings.nActiveAreaX, settings.nActiveAreaY);
            }
        }

        public static DrawTestSettings Defaults()
        {
            return new DrawTestSettings
            {
                bConfirm = true, dBottomCornerSizeMultiplier = 0.1, fBottomSpec = 2, fFunnelExtensible = 0.5f, fFunnelHeight1 = 0.25f,
                fFunnelWidth1 = 1, fFunnelWidth2 = 1.5f, fFunnelWidth3 = 2, fFunnelWidthLower = 5, fSideSpec = 3,
                nMask = (1u << FunnelCount) - 1, nTopCornerCheckSize = 20
            };
        }

        /// <summary>
        /// The module's run: judges strokes until the mode is FINISH_MODE.
        /// </summary>
        public uint Run(ModuleRun run, DrawTestMsgCallback msg)
        {
            this.run = run;
            device.Play("y", () => this.run == run, (words, time) => Dispatcher.Post(() => OnPackets(SimulatedDevice.YPackets(words))), true);
            try
            {
                run.Console(String.Format("DrawTest started: {0} funnels on an active area of {1} x {2} mm", Judged, activeArea.Width, activeArea.Height));
                Message(msg, "Draw a line into every funnel, then save");
                run.WaitFor(() => run.State == (int)DrawTestMode.FINISH_MODE);
                bool passes = Passes;
                run.Console(String.Format("DrawTest finished: {0} of {1} funnels correct{2}", Correct, Judged, Bypass ? ", bypassed" : ""));
                run.File();
                return passes || Bypass ? run.Module.Code : NotPassed;
            }
            finally
            {
                this.run = null;
            }
        }

        private void Message(DrawTestMsgCallback msg, string text)
        {
            IntPtr p = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text);
            ModuleRun.Call(() => msg(device.Id, p, text.Length));
            System.Runtime.InteropServices.Marshal.FreeHGlobal(p);
        }

        private int Judged
        {
            get
            {
                int n = 0;
                for (int i = 0; i < FunnelCount; i++)
                    n += (int)((settings.nMask >> i) & 1);
                return n;
            }
        }

        private int Correct
        {
            get
            {
                lock (funnels)
                {
                    int n = 0;
                    for (int i = 0; i < FunnelCount; i++)
                        if (((settings.nMask >> i) & 1) != 0 && funnels[i] == DrawTestState.DRAW_TEST_STATE_CORRECT)
                            n++;
                    return n;
                }
            }
        }

        public bool Passes
        {
            get { return Correct == Judged; }
        }

        public void Clear(bool reset)
        {
            lock (funnels)
            {
                strokes.Clear();
                Array.Clear(funnels, 0, funnels.Length);
                if (reset)
                    Array.Clear(rotation, 0, rotation.Length);
            }
            ModuleRun.Call(() => clear(device.Id));
        }

        public float Rotation(int corner)
        {
            lock (funnels)
            {
                return corner >= 0 && corner < rotation.Length ? rotation[corner] : 0;
            }
        }

        /// <summary>
        /// Turns a corner by a tenth of a degree.
        /// </summary>
        public void Rotate(int corner, bool clockwise)
        {
            lock (funnels)
            {
                if (corner >= 0 && corner < rotation.Length)
                    rotation[corner] += clockwise ? 0.1f : -0.1f;
            }
        }

        private void OnPackets(YPacket[] packets)
        {
            foreach (YPacket packet in packets)
            {
                List<PointF> stroke;
                lock (funnels)
                {
                    if (packet.nStatus == 1 || !strokes.TryGetValue(packet.nContactId, out stroke))
                        strokes[packet.nContactId] = stroke = new List<PointF>();
                    stroke.Add(new PointF(packet.nX, packet.nY));
                    if (packet.nStatus != 3)
                        continue;
                    strokes.Remove(packet.nContactId);
                }
                Judge(stroke);
            }
        }

        private float HalfWidth(int funnel, float y)
        {
            float mm;
            if (y > settings.fFunnelHeight1 * Full)
                mm = settings.fFunnelWidthLower;
            else if (funnel == 0 || funnel == 18)
                mm = settings.fFunnelWidth1;
            else if (funnel == 1 || funnel == 2 || funnel == 16 || funnel == 17)
                mm = settings.fFunnelWidth2;
            else
                mm = settings.fFunnelWidth3;
            return (mm + settings.fFunnelExtensible) * Full / activeArea.Width;
        }

        private void Judge(List<PointF> stroke)
        {
            PointF top = stroke[0];
            foreach (PointF p in stroke)
                if (p.Y < top.Y)
                    top = p;
            int funnel = Math.Max(0, Math.Min(FunnelCount - 1, (int)Math.Round(top.X * 20 / Full) - 1));
            if (((settings.nMask >> funnel) & 1) == 0)
                return;
            float centre = (funnel + 1) * Full / 20;
            bool correct = top.Y <= settings.fFunnelHeight1 * Full;
            foreach (PointF p in stroke)
                if (p.Y <= Full / 3 && Math.Abs(p.X - centre) > HalfWidth(funnel, p.Y))
                    correct = false;
            DrawTestState state = correct ? DrawTestState.DRAW_TEST_STATE_CORRECT : DrawTestState.DRAW_TEST_STATE_INCORRECT;
            lock (funnels)
            {
                funnels[funnel] = state;
            }
            ModuleRun current = run;
            if (current != null)
                current.Console(String.Format("DrawTest funnel {0}: {1}", funnel, state));
            ModuleRun.Call(() => funnelStatus(device.Id, (uint)funnel, state, state));
        }
    }

    internal partial class SimulatedDevice
    {
        /// <summary>
        /// The draw test last started on the device.
        /// </summary>
        public SimulatedDrawTest DrawTest;
    }
}
