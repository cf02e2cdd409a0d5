using SelveLor.Models;
using SelveLor.Services;

namespace SelveLor.Tests;

public class OutlookTests
{
    [Fact]
    public void Probe()
    {
        using var svc = new OutlookContactsService();
        var c = svc.CreateContact(new UnifiedContact { FirstName = "A", Birthday = "1980-02-03" }, @"\\Persoenliche Ordner\Kontakte");
        Assert.NotNull(c);
        var all = svc.GetContacts("");
        Assert.Single(all);
        Assert.Equal("1980-02-03", all[0].Birthday);
    }
}
