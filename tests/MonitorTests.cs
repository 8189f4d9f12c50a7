// M1: MonitorManager over the dxva2/user32 stand-ins, each test with its own STANDIN_MONITORS file.
using System;
using System.IO;
using System.Threading;
using MonitorControl_DDC;
using Xunit;

public class MonitorTests
{
    /// <summary>
    /// Path of this test's monitors file; it stays null until the first Write creates it in a new
    /// random temp directory.
    /// </summary>
    string file;

    // One file per test (xunit makes an instance per test). The dxva2 stand-in rereads it when its
    // time or size changes, whatever its name: sleep past the file clock's tick before writing.
    void Write(params string[] lines)
    {
        if (file == null)
        {
            file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "monitors.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // The variable is set for the whole process, so the file named by the last test to
            // write is the one read.
            Environment.SetEnvironmentVariable("STANDIN_MONITORS", file);
        }
        Thread.Sleep(20);
        File.WriteAllLines(file, lines);
    }

    [Fact]
    public void ListsSetsAndRefreshes()
    {
        // Pipe-separated fields, one monitor per line: the first three show up as the description,
        // DDC support and current brightness, and the fourth is the cap that the clamp test hits.
        Write("DELL P2419H|1|50|100|5", "Generic PnP Monitor|1|30|100|2");
        var m = new MonitorManager();
        Assert.Equal("找到 2 个显示器", m.StatusMessage);
        Assert.Equal(new[] { "DELL P2419H", "Generic PnP Monitor" }, new[] { m.Monitors[0].Description, m.Monitors[1].Description });
        Assert.Equal(new uint[] { 50, 30 }, new[] { m.Monitors[0].CurrentBrightness, m.Monitors[1].CurrentBrightness });
        // The first monitor found is selected.
        Assert.Same(m.Monitors[0], m.SelectedMonitor);
        Assert.True(m.SetBrightness(70));
        Assert.Equal(70u, m.SelectedMonitor.CurrentBrightness);
        Assert.Equal("亮度已设置为 70", m.StatusMessage);
        Assert.True(m.SetColor(2));
        Assert.Equal(2u, m.SelectedMonitor.CurrentColorTemp);

        Write("DELL P2419H|1|40|100|5", "Generic PnP Monitor|1|30|100|2");
        // The refresh rereads the current brightness, so 40 comes from the rewritten file.
        m.RefreshSelectedMonitor();
        Assert.Equal(40u, m.SelectedMonitor.CurrentBrightness);
        Assert.Equal("已刷新显示器信息", m.StatusMessage);

        Write();                                    // every monitor gone: the selection goes with them, and the UI hears of it
        var changed = new System.Collections.Generic.List<string>();
        // Subscribed only now, so changed records just what RefreshMonitors raises.
        m.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
        m.RefreshMonitors();
        Assert.Null(m.SelectedMonitor);
        Assert.Contains("SelectedMonitor", changed);
        Assert.Equal("找到 0 个显示器", m.StatusMessage);
    }

    [Fact]
    public void ClampsBrightnessAndColourToMaxBrightness()
    {
        Write("DELL P2419H|1|50|100|5");
        var m = new MonitorManager();
        // The request of 150 is reported as set, yet a refresh reads back 100; the colour request
        // of 6500 also lands at 100.
        Assert.True(m.SetBrightness(150));
        Assert.Equal("亮度已设置为 150", m.StatusMessage);
        m.RefreshSelectedMonitor();
        Assert.Equal(100u, m.SelectedMonitor.CurrentBrightness);
        Assert.True(m.SetColor(6500));
        Assert.Equal(100u, m.SelectedMonitor.CurrentColorTemp);
    }

    [Fact]
    public void RefusesWithoutDdcOrSelectionOrMonitor()
    {
        Write("DELL P2419H|1|50|100|5", "Old VGA|0|50|100|5");
        var m = new MonitorManager();
        var old = m.Monitors[1];
        Assert.False(old.SupportsDDC);
        // A monitor without DDC makes both setters refuse with a message and leaves its values at
        // 0.
        m.SelectedMonitor = old;
        Assert.False(m.SetBrightness(70));
        Assert.Equal("选中的显示器不支持DDC/CI", m.StatusMessage);
        Assert.False(m.SetColor(2));
        Assert.Equal("选中的显示器不支持DDC/CI", m.StatusMessage);
        Assert.Equal(0u, old.CurrentBrightness);
        Assert.Equal(0u, old.CurrentColorTemp);
        m.SelectedMonitor = null;
        Assert.False(m.SetBrightness(70));
        Assert.Equal("请先选择显示器", m.StatusMessage);

        // An empty file gives a new manager with no monitors and no selection from the start.
        Write();
        m = new MonitorManager();
        Assert.Empty(m.Monitors);
        Assert.Null(m.SelectedMonitor);
        Assert.Equal("找到 0 个显示器", m.StatusMessage);
    }
}
