/*
 * A small centred wait dialog shows a line of text and closes itself once a background thread
 * finishes. The caller puts the thread in Tag and calls ShowDialog. A 200 ms timer then polls that
 * thread and sets DialogResult to OK once it has ended, which ends the modal loop.
 */
namespace Jalmevik.Forest {
    using System;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// 等待窗口: Tag中的线程结束后以DialogResult.OK关闭
    /// </summary>
    public class w_splash : Form {
        private Label label = new Label();
        private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public w_splash() {
            Width = 400;
            Height = 100;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;

            label.Dock = DockStyle.Fill;
            label.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            Controls.Add(label);

            timer.Interval = 200;
            timer.Tick += timer_Tick;
            timer.Start();
        }

        public string sInfo {
            get { return label.Text; }
            set { label.Text = value; }
        }

        private void timer_Tick(object sender, EventArgs e) {
            Thread td = Tag as Thread;
            // If Tag holds no Thread this check never passes and the dialog stays open.
            if (td != null && !td.IsAlive) {
                timer.Stop();
                DialogResult = DialogResult.OK;
            }
        }
    }
}
