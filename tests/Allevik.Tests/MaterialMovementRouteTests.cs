using Allevik.Platform.Application;
using Xunit;

namespace Allevik.Tests;

// The material movement admin screens (1-2-1) through the real Main, without an ERP user or a database.
public class MaterialMovementRouteTests
{
    // The document and both conversions reach the group's access check, which refuses; an action the
    // maintenance conversion has no route for and a broken confirmation body are refused before it.
    [Fact]
    public async Task DocumentAndConversionAnswerFromTheirOwnService()
    {
        var http = await ServerStartTests.SignedIn();
        Task<(int, string)> Send(string path, string? json = null) =>
            ServerStartTests.Send(http, path.EndsWith("document") ? HttpMethod.Get : HttpMethod.Post, "/api/material-movements/5/" + path, json);
        foreach (var (path, json) in new[] { ("document", null), ("convert-sales", null), ("convert-purchase?material=7", """{"scope":"s","version":"v","confirmed":true}""") })
        {
            var (status, body) = await Send(path, json);
            Assert.True(status == 403 && body.Contains("malzeme işlemi"), path + " " + body);
        }
        Assert.Equal(404, (await Send("convert-retail")).Item1);
        Assert.Equal(400, (await Send("convert-sales", """{"scope":""")).Item1);
    }

    // The four conversions and the program whose edit right each source document needs; any other pair is refused.
    [Fact]
    public void ConversionsMapToTheirSourceProgram()
    {
        string Program(int type) => MaterialMovementDocuments.Program(type, MaterialMovementDocuments.Kind(type, false, false));
        Assert.Equal([(3, "3-2-1"), (13, "3-2-2"), (6, "2-2-1"), (16, "2-2-2")],
            new[] { (1, "convert-purchase"), (11, "convert-purchase"), (8, "convert-sales"), (18, "convert-sales") }.Select(c => (MaterialMovementDocuments.Conversion(c.Item1, c.Item2), Program(c.Item1))));
        Assert.Throws<ArgumentException>(() => MaterialMovementDocuments.Conversion(1, "convert-sales"));
    }
}
