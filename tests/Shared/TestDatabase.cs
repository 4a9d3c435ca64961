namespace WELBEZO.Tests;

/// <summary>
/// 测试数据库 / the PostgreSQL database a test class uses.
/// The server comes from the environment variable WELBEZO_TEST_DB (a connection string without Database), else this
/// machine's PostgreSQL as .ci/run sets it up; each caller names its own database, so test projects running at once don't meet.
/// </summary>
public static class TestDatabase
{
    public const string Server = "Host=127.0.0.1;Port=5432;Username=welbezo;Password=welbezo";

    public static string ConnectionString(string database) =>
        $"{Environment.GetEnvironmentVariable("WELBEZO_TEST_DB") ?? Server};Database={database.ToLowerInvariant()}";
}
