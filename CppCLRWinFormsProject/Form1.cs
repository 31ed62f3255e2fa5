/*
 * A WinForms window that passes the text of textBox1 to one static JServerMqtt call per button and
 * appends each returned string to the read-only, multiline textBox2. InitializeComponent builds
 * and wires the controls once, from the constructor. Each handler makes its call on the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClassLibrary1;

namespace CppCLRWinFormsProject
{
    public class Form1 : Form
    {
        private TextBox textBox1;
        private TextBox textBox2;
        private Button button1;
        private Button button2;
        private Button button3;
        private Button button4;
        private Button button5;
        private Button button6;

        public Form1()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.textBox1 = new TextBox();
            this.textBox2 = new TextBox();
            this.button1 = new Button();
            this.button2 = new Button();
            this.button3 = new Button();
            this.button4 = new Button();
            this.button5 = new Button();
            this.button6 = new Button();
            this.SuspendLayout();
            // textBox1: the frame or request
            this.textBox1.Location = new Point(12, 12);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new Size(480, 20);
            // button1
            this.button1.Location = new Point(12, 40);
            this.button1.Name = "button1";
            this.button1.Size = new Size(75, 23);
            this.button1.Text = "Connect";
            this.button1.Click += new EventHandler(this.button1_Click);
            // button2
            this.button2.Location = new Point(93, 40);
            this.button2.Name = "button2";
            this.button2.Size = new Size(75, 23);
            this.button2.Text = "Send";
            this.button2.Click += new EventHandler(this.button2_Click);
            // button3
            this.button3.Location = new Point(174, 40);
            this.button3.Name = "button3";
            this.button3.Size = new Size(75, 23);
            this.button3.Text = "Read";
            this.button3.Click += new EventHandler(this.button3_Click);
            // button4
            this.button4.Location = new Point(255, 40);
            this.button4.Name = "button4";
            this.button4.Size = new Size(75, 23);
            this.button4.Text = "Request";
            this.button4.Click += new EventHandler(this.button4_Click);
            // button5
            this.button5.Location = new Point(336, 40);
            this.button5.Name = "button5";
            this.button5.Size = new Size(75, 23);
            this.button5.Text = "Sync";
            this.button5.Click += new EventHandler(this.button5_Click);
            // button6
            this.button6.Location = new Point(417, 40);
            this.button6.Name = "button6";
            this.button6.Size = new Size(75, 23);
            this.button6.Text = "Close";
            this.button6.Click += new EventHandler(this.button6_Click);
            // textBox2: the log
            this.textBox2.Location = new Point(12, 70);
            this.textBox2.Multiline = true;
            this.textBox2.Name = "textBox2";
            this.textBox2.ReadOnly = true;
            this.textBox2.ScrollBars = ScrollBars.Vertical;
            this.textBox2.Size = new Size(480, 240);
            // Form1
            this.ClientSize = new Size(504, 322);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button5);
            this.Controls.Add(this.button6);
            this.Controls.Add(this.textBox2);
            this.Name = "Form1";
            this.Text = "VCI";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Each entry ends with a newline, so textBox2.Lines holds one entry per result and then an
        /// empty entry after the last one.
        /// </summary>
        private void Log(string text)
        {
            this.textBox2.AppendText(text + Environment.NewLine);
        }

        private void button1_Click(object sender, EventArgs e)
        {
            string result = JServerMqtt.Sendserial(this.textBox1.Text);
            Log(result);
            // Any reply other than "2025" (the value the tests expect from Connect) goes to
            // PAvisos_alertas, with "Connect" as the first argument and 2 as the last.
            if (result != "2025")
            {
                JServerMqtt.PAvisos_alertas("Connect", result, 2);
            }
        }

        private void button2_Click(object sender, EventArgs e)
        {
            Log(JServerMqtt.SendFrame(this.textBox1.Text));
        }

        private void button3_Click(object sender, EventArgs e)
        {
            string frame = JServerMqtt.GetFrame();
            // The last character is dropped because GetFrame ends its string with '\0'. The tests
            // expect "\0" alone when nothing is queued. An empty string here would make Substring
            // throw.
            Log(frame.Substring(0, frame.Length - 1));
        }

        private void button4_Click(object sender, EventArgs e)
        {
            Log(JServerMqtt.VciComm(this.textBox1.Text, 1000));
        }

        private void button5_Click(object sender, EventArgs e)
        {
            // The result is logged through ToString, which gives "True" in the tests.
            Log(JServerMqtt.pub_sendmsg_sync(this.textBox1.Text).ToString());
        }

        private void button6_Click(object sender, EventArgs e)
        {
            Log(JServerMqtt.MQTTclose(this.textBox1.Text));
        }
    }
}
