/*
 * End-to-end tests that launch the built Backend executable as a child process, each in its own
 * temporary config folder, then check what it printed and which rows its SQLite database marks as
 * seen. Run handles process setup, the timeout and the exit-code check. SeenUrls reads the
 * database after the process has exited. Each test builds its own temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Simpsons_generator.Tests;

public class ProgramTests
{
    /// <summary>
    /// Four directory levels above the test binaries' folder; the stubs folder and the reference
    /// database.db are found from here.
    /// </summary>
    private static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>
    /// Runs the built program as a user would, with its app-data folder under configHome and
    /// stubs/ first on PATH, and returns what it printed.
    /// </summary>
    private static string Run(string configHome, string dbUrl)
    {
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Backend"))
        {
            RedirectStandardOutput = true
        };
        start.Environment["XDG_CONFIG_HOME"] = configHome;
        // Prepending puts the stubs ahead of every system directory; the ':' separator assumes a
        // Unix-style PATH.
        start.Environment["PATH"] = Path.Combine(RepoRoot, "stubs") + ":" + start.Environment["PATH"];
        // Removing the variable first keeps an inherited value from reaching runs that pass a null
        // dbUrl.
        start.Environment.Remove("EPISODES_DB_URL");
        if (dbUrl != null)
        {
            start.Environment["EPISODES_DB_URL"] = dbUrl;
        }

        using Process process = Process.Start(start);
        // Reading starts before the wait so a full output pipe cannot block the child and stall
        // WaitForExit.
        Task<string> output = process.StandardOutput.ReadToEndAsync();
        if (!process.WaitForExit(30000))
        {
            process.Kill();
            Assert.Fail("still running after 30 s");
        }

        // A nonzero exit fails the test and shows everything the program printed.
        Assert.True(process.ExitCode == 0, output.Result);
        return output.Result;
    }

    /// <summary>
    /// Returns the URLs of the episodes marked watched in the database.
    /// </summary>
    private static List<string> SeenUrls(string database)
    {
        using var conn = new SQLiteConnection("Data Source=" + database);
        conn.Open();
        using SQLiteCommand command = conn.CreateCommand();
        command.CommandText = "SELECT url FROM episodes WHERE seen = 1";
        using SQLiteDataReader reader = command.ExecuteReader();
        var urls = new List<string>();
        while (reader.Read())
        {
            urls.Add(reader.GetString(0));
        }

        return urls;
    }

    [Fact]
    public void ImportsWatchedFileThenOpensAndMarksTheOneEpisodeLeft()
    {
        string configHome = Directory.CreateTempSubdirectory().FullName;
        string folder = Directory.CreateDirectory(Path.Combine(configHome, "Simpsons_generator")).FullName;
        string database = Path.Combine(folder, "database.db");
        // The test works on a private copy, so marking episodes never changes the repository's
        // database.
        File.Copy(Path.Combine(RepoRoot, "database.db"), database);
        File.WriteAllLines(Path.Combine(folder, "episodes-watched.csv"), new[]
        {
            "watched-on-season-1-episode-1", "watched-on-season-1-episode-2", "watched-on-season-1-episode-3",
            "watched-on-season-2-episode-1", "watched-on-season-2-episode-2", "watched-on-season-2-episode-3",
            "watched-on-season-2-episode-4", "watched-on-season-3-episode-1"
        });

        string output = Run(configHome, null);

        Assert.False(File.Exists(Path.Combine(folder, "episodes-watched.csv")));
        Assert.True(File.Exists(Path.Combine(folder, "episodes-watched.csv_converted.csv")));
        Assert.Contains("browser opened https://example.com/episodes/s03e02", output);
        // The eight imported episodes plus the one just opened give nine seen rows.
        Assert.Equal(9, SeenUrls(database).Count);

        // A second export replaces the earlier converted file, and with every episode watched
        // the program stops instead of picking forever.
        File.WriteAllLines(Path.Combine(folder, "episodes-watched.csv"), new[] { "watched-on-season-3-episode-2" });
        output = Run(configHome, null);

        Assert.False(File.Exists(Path.Combine(folder, "episodes-watched.csv")));
        Assert.Contains("all episodes watched", output);
        Assert.DoesNotContain("browser opened", output);
    }

    [Fact]
    public void FirstRunDownloadsDatabaseThenOpensAndMarksAnEpisode()
    {
        string configHome = Directory.CreateTempSubdirectory().FullName;
        string database = Path.Combine(configHome, "Simpsons_generator", "database.db");

        // A file URI to the repository database serves as the download source for the first run.
        string output = Run(configHome, new Uri(Path.Combine(RepoRoot, "database.db")).AbsoluteUri);

        Assert.Contains("Creating database.db", output);
        // Exactly one episode may be marked, and it must be the one the output says was opened.
        string url = Assert.Single(SeenUrls(database));
        Assert.Contains("browser opened " + url, output);
    }
}
