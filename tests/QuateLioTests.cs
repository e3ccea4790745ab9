using System.IO;
using QuateLio;
using Xunit;

public class QuateLioTests
{
    [Fact]
    public void EveryJobAnswersItsFailureWhenTheDatabaseFileIsMissing()
    {
        var db = new CyteviaPayDB(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        Assert.Null(db.select("t", "*"));
        Assert.Null(db.lookup("id", "t", "id=1"));
        Assert.Equal(-1, db.insert("t", "(name)", "('x')"));
        Assert.False(db.update("t", new[] { "name" }, new[] { "y" }));
        Assert.False(db.delete("t"));
        Assert.False(db.runSQL("select 1"));
        Assert.False(db.compact());
    }
}
