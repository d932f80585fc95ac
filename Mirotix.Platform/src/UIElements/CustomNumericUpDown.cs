/*
 * NumericUpDown that raises SmartValueChanged at the start and end of a burst of changes rather
 * than on every step. The first ValueChanged while the timer is off is reported at once and starts
 * a 100 ms Windows Forms timer; later changes only mark the state, and a tick reports once a full
 * tick passes with no change.
 */
using System;
using System.Windows.Forms;

namespace Mirotix.Platform.UIElements
{
    public class CustomNumericUpDown : NumericUpDown
    {
        private enum UpdateState { Start, Update, Stop };

        /// <summary>
        /// Start means nothing is pending; Update and Stop mean a change since the last report,
        /// which IsChanging exposes.
        /// </summary>
        private UpdateState m_updateState;

        private Timer m_timer = new Timer();

        public CustomNumericUpDown()
        {
            this.m_timer.Interval = 100;
            this.m_timer.Enabled = false;
            this.m_timer.Tick += new EventHandler(this.OnTimedEvent);

            this.ValueChanged += new EventHandler(this.CustomOnValueChanged);
        }

        public event EventHandler SmartValueChanged;

        public bool IsChanging
        {
            get { return m_updateState != UpdateState.Start; }
        }

        private void CustomOnValueChanged(object sender, EventArgs e)
        {
            if (m_timer.Enabled == false)
            {
                OnSmartValueChanged(sender, e);
                m_timer.Enabled = true;
            }
            else
            {
                // A change during Stop also lands here, setting the state back one step so the
                // trailing report waits another tick.
                m_updateState = UpdateState.Update;
            }
        }

        private void OnTimedEvent(object src, EventArgs e)
        {
            switch (m_updateState)
            {
                // No change followed the one reported directly, so the timer stops.
                case UpdateState.Start:
                    m_timer.Enabled = false;
                    break;

                case UpdateState.Update:
                    // value changed but not elapased
                    m_updateState = UpdateState.Stop;
                    break;

                case UpdateState.Stop:
                    // value changed but elapased
                    m_timer.Enabled = false;
                    m_updateState = UpdateState.Start;

                    // The trailing report comes 100 to 200 ms after the last change and passes
                    // this control as sender.
                    OnSmartValueChanged(this, EventArgs.Empty);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                m_timer.Dispose();
            base.Dispose(disposing);
        }

        private void OnSmartValueChanged(object sender, EventArgs e)
        {
            EventHandler handler = SmartValueChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }
    }
}
