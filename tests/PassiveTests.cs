using System;
using System.IO;
using System.Net;
using UploadStatus;
using UploadStatus.Stubs;
using Xunit;

public class PassiveTests : IDisposable
{
    /// <summary>
    /// This is shared across instances and raised for each test, so no two portals in a run ask for
    /// the same port.
    /// </summary>
    private static int nextPort = 18130;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "uploadstatus-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener portal;

    static PassiveTests()
    {
        // Keeps Mono's LocalMachine registry away from the machine's own, in one folder that each run reuses.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "uploadstatus-tests-registry"));
    }

    public PassiveTests()
    {
        portal = Portal.Start(folder, nextPort++, "10.0.0.5=Oracle", "10.0.0.5=核心交换机", "10.0.0.6=核心交换机");
    }

    /// <summary>
    /// Closing the listener makes the portal's GetContext throw, which ends its serving thread, and
    /// then the folder goes with the input file in it.
    /// </summary>
    public void Dispose()
    {
        portal.Close();
        Directory.Delete(folder, true);
    }

    private string InputFile => Path.Combine(folder, "Temp", "InPutFile.txt");

    /// <summary>
    /// Places the status and error text in the first two 参数, then any data line elements inside the
    /// monitor.
    /// </summary>
    private static string Status(string name, string status, string error, string dataLines = "")
    {
        return "<状态><采集><监控 软件名称=\"" + name + "\"><参数>" + status + "</参数><参数>" + error +
            "</参数><参数>t</参数><参数>c</参数>" + dataLines + "</监控></采集></状态>";
    }

    /// <summary>
    /// The expected appended block has the portal's id after ID: and, after Status:, the status
    /// code plus any further lines.
    /// </summary>
    private static string Block(string id, string rest)
    {
        return "<$MXCC_InputBegin$>\nID:" + id + "\nStatus:" + rest + "<$MXCC_InputEnd$>";
    }

    [Fact]
    public void UploadAppendsTheBlockWithThePortalsId()
    {
        string answer = new Passive().PassiveInterface("10.0.0.5", Status("核心交换机", "0", "ignored", "<参数 名称=\"内存\" 单位=\"MB\" 类型=\"1\">512</参数>"));

        Assert.Equal("", answer);
        Assert.Equal(Block("2", "1\n<$data_line$><$Int$><$Unit$>MB:内存=512\n"), File.ReadAllText(InputFile));
    }

    [Theory]
    [InlineData("0", "1\n")]
    [InlineData("1", "3\n")]
    [InlineData("", "4\ndown\n")]
    public void StatusMapsToThePortalsCodesWithTheErrorTextOnlyForUnknown(string status, string expected)
    {
        // Oracle is id 1, and status 0 gives 1, 1 gives 3 and anything else gives 4 followed by
        // the error text.
        new Passive().PassiveInterface("10.0.0.5", Status("Oracle", status, "down"));

        Assert.Equal(Block("1", expected), File.ReadAllText(InputFile));
    }

    [Fact]
    public void DataLinesAreFlaggedByType()
    {
        string lines = "";
        foreach (string type in new[] { "1", "2", "3", "5", "4" })
            lines += "<参数 名称=\"n" + type + "\" 单位=\"u\" 类型=\"" + type + "\">" + type + "</参数>";

        new Passive().PassiveInterface("10.0.0.5", Status("Oracle", "0", "", lines));

        // Type 1 gives Int, 2 Int64, 3 Float, 5 Percent and 4 string, each line keeping its input
        // order.
        Assert.Equal(Block("1", "1\n<$data_line$><$Int$><$Unit$>u:n1=1\n<$data_line$><$Int64$><$Unit$>u:n2=2\n" +
            "<$data_line$><$Float$><$Unit$>u:n3=3\n<$data_line$><$Percent$><$Unit$>u:n5=5\n" +
            "<$data_line$><$string$><$Unit$>u:n4=4\n"), File.ReadAllText(InputFile));
    }

    [Fact]
    public void TwoUploadsLandOneAfterTheOther()
    {
        new Passive().PassiveInterface("10.0.0.6", Status("核心交换机", "1", ""));
        new Passive().PassiveInterface("10.0.0.5", Status("Oracle", "0", ""));

        Assert.Equal(Block("3", "3\n") + Block("1", "1\n"), File.ReadAllText(InputFile));
    }

    [Fact]
    public void UploadFailsWithoutWritingWhenThePortalRefusesTheId()
    {
        string answer = new Passive().PassiveInterface("10.0.0.7", Status("Oracle", "0", ""));

        Assert.Equal("getMointorId err: no monitor Oracle found for 10.0.0.7", answer);
        Assert.Equal("", File.ReadAllText(InputFile));
    }

    [Fact]
    public void UploadReportsAMissingInputFile()
    {
        File.Delete(InputFile);

        string answer = new Passive().PassiveInterface("10.0.0.5", Status("Oracle", "0", ""));

        Assert.Equal(folder + "\\Temp\\InPutFile.txt file not exists", answer);
        Assert.False(File.Exists(InputFile));
    }

    [Fact]
    public void DeleteRemovesThatMonitorOnly()
    {
        Assert.Equal("", new Passive().DeleteStatus("10.0.0.5", "核心交换机"));

        Assert.Equal("getMointorId err: no monitor 核心交换机 found for 10.0.0.5", new Passive().PassiveInterface("10.0.0.5", Status("核心交换机", "0", "")));
        Assert.Equal("", new Passive().PassiveInterface("10.0.0.5", Status("Oracle", "0", "")));
    }

    [Fact]
    public void DeleteWithAnEmptyNameRemovesEveryMonitorOfTheIp()
    {
        // The portal reads an absent softwarename as every monitor of the ip but an empty one as
        // none, so an empty name must be left out of the request.
        Assert.Equal("", new Passive().DeleteStatus("10.0.0.5", ""));

        Assert.Equal("no monitor found for 10.0.0.5", new Passive().DeleteStatus("10.0.0.5", ""));
        Assert.Equal("", new Passive().DeleteStatus("10.0.0.6", "核心交换机"));
    }

    [Fact]
    public void DeleteReturnsThePortalsMessageWhenNothingIsFound()
    {
        // Delete returns the portal's error text without upload's prefix.
        Assert.Equal("no monitor Oracle found for 10.0.0.6", new Passive().DeleteStatus("10.0.0.6", "Oracle"));
    }
}
