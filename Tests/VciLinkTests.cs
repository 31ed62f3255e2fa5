/*
 * Integration tests for JServerMqtt against a running broker and device. The first test clicks
 * through Form1's buttons and compares the logged lines. The second calls the static methods
 * directly and also reads the log file. The third checks hex parsing. Parallel runs are off
 * because the connecting tests share one static client. Each test first makes the run folder, four
 * levels above the test binaries, the working directory, so relative paths resolve there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using ClassLibrary1;
using CppCLRWinFormsProject;
using Xunit;

// The tests that connect share JServerMqtt's static client.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs against the broker and device that stubs/broker.sh starts with the folder run/.
public class VciLinkTests
{
    public VciLinkTests()
    {
        Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../run"));
    }

    [Fact]
    public void Form1RunsEachJobThroughTheBroker()
    {
        using (Form1 form = new Form1())
        {
            form.Show();
            form.Controls["textBox1"].Text = "0A1F";
            // The empty entry is not a button. It waits until a received frame sits in vciRxStr,
            // so Read finds the reply to the frame that Send published.
            foreach (string button in new[] { "button1", "button2", "", "button3", "button4", "button5", "button6", "button2" })
            {
                if (button == "") WaitFor(() => JServerMqtt.vciRxStr.Count > 0);
                else ((Button)form.Controls[button]).PerformClick();
            }
            // Seven clicks give seven results, and the empty entry left by Log's last newline
            // follows them. The final Send, after Close, logs "0".
            Assert.Equal(new[] { "2025", "1", "vcitx/ 0A1F", "vcitx/ 0A1F", "True", "1024", "0", "" }, ((TextBox)form.Controls["textBox2"]).Lines);
        }
    }

    [Fact]
    public void SendIsLoggedAndAnEmptyQueueOrNoAnswerGivesTheContractValues()
    {
        Assert.Equal("2025", JServerMqtt.Sendserial("vci"));
        Assert.Equal("1", JServerMqtt.SendFrame("0B2C"));
        WaitFor(() => JServerMqtt.vciRxStr.Count > 0);
        string log = File.ReadAllText(JServerMqtt.logg);
        Assert.Contains("TX: \n0B2C" + Environment.NewLine, log);
        Assert.Contains("RX:vcitx/ 0B2C" + Environment.NewLine, log);
        Assert.Equal("vcitx/ 0B2C\0", JServerMqtt.GetFrame());
        // Once the only queued frame has been read, GetFrame returns just the terminator.
        Assert.Equal("\0", JServerMqtt.GetFrame());
        Assert.Equal("1024", JServerMqtt.MQTTclose(""));
        // After MQTTclose, with no answer within the timeout of 10, VciComm returns the text it
        // was given.
        Assert.Equal("0B2C", JServerMqtt.VciComm("0B2C", 10));
        // task_mqtt, started by Sendserial, discards the timeout note.
        WaitFor(() => JServerMqtt.vciRmsg.Count == 0);
        Assert.Empty(JServerMqtt.vciRmsg);
    }

    [Fact]
    public void StrToByteArrayTakesUppercaseHexPairsOnly()
    {
        Assert.Equal(new byte[] { 0x0A, 0x1F }, JServerMqtt.StrToByteArray("0A1F"));
        // Only uppercase pairs are accepted, and "0a1f" fails with KeyNotFoundException rather
        // than a format error.
        Assert.Throws<KeyNotFoundException>(() => JServerMqtt.StrToByteArray("0a1f"));
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 10 ms for up to 500 tries, about five seconds. It returns without failing
        // when time runs out, so the assertions that follow report a condition that never came
        // true.
        for (int i = 0; i < 500 && !condition(); i++)
        {
            Thread.Sleep(10);
        }
    }
}
