using System;
using System.Runtime.InteropServices;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace Simpsons_generator;

internal class Program
{
    private static readonly string FolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Simpsons_generator");

    private static readonly string OverrideBrowser = Path.Combine(FolderPath, "overrideBrowser.xml");
    public static readonly string filePath = Path.Combine(FolderPath, "episodes-watched.csv");

    /// <summary>
    /// Creates a connection to the SQLite database.
    /// </summary>
    /// <returns></returns>
    private static SQLiteConnection CreateConnection()
    {
        // The database is downloaded only when missing; FolderPath is created first so that
        // DownloadFile has a folder to write into.
        if (!File.Exists(FolderPath + @"/database.db"))
        {
            Console.WriteLine("Creating database.db");
            Directory.CreateDirectory(FolderPath);
            // download DB from the git repo
            using (WebClient client = new WebClient())
            {
                client.DownloadFile(
                    Environment.GetEnvironmentVariable("EPISODES_DB_URL") ?? @"https://git.example//sample-user/Simpsons_generator/raw/branch/main/database.db",
                    FolderPath + @"/database.db");
            }
        }

        SQLiteConnection conn = new SQLiteConnection("Data Source=" + FolderPath + @"/database.db;Version=3;New=True;Compress=True;");
        // Try to open the connection
        try
        {
            conn.Open();
        }
        catch (Exception)
        {
            throw;
        }

        return conn;
    }

    /// <summary>
    /// Opens a URL using the default browser.
    /// </summary>
    /// <param name="url">URL to use</param>
    private static void Openit(string url)
    {
        try
        {
            // Throws on .NET Core/.NET 8 for a URL, since UseShellExecute defaults to false; the
            // catch then picks a platform-specific launcher.
            Process.Start(url);
        }
        catch
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                Console.WriteLine("Using Windows");
                // Windows code using an override browser file if present
                if (File.Exists(OverrideBrowser))
                {
                    // The file's text, without surrounding whitespace, is the browser executable path.
                    string _browser = File.ReadAllText(OverrideBrowser).Trim();
                    Console.WriteLine("browser:   " + _browser);
                    Process.Start(new ProcessStartInfo(_browser, url)
                    {
                        CreateNoWindow = true
                    }); // Workaround for .net core bug: https://github.com/dotnet/corefx/issues/30170 
                }
                else
                {
                    Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                Console.WriteLine("Using Linux");
                try
                {
                    Process.Start("xdg-open", url);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    throw;
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                Console.WriteLine("Using Mac");
                Process.Start("open", url);
            }
            else
            {
                // On an unrecognised platform the original exception from Process.Start is
                // rethrown.
                throw;
            }
        }
    }


    /// <summary>
    /// Executes a SQL query and returns the result.
    /// </summary>
    /// <param name="conn">SQLite connection</param>
    /// <param name="query">SQL query string</param>
    /// <returns></returns>
    private static object RunSqlQuery(SQLiteConnection conn, string query)
    {
        using SQLiteCommand command = conn.CreateCommand();
        command.CommandText = query;

        using SQLiteDataReader command_reader = command.ExecuteReader();
        if (command_reader.Read())
        {
            // Queries must alias their single value as "result"; only the first row is read.
            return command_reader["result"];
        }

        return false;
    }

    /// <summary>
    /// Saves the watched episode into the database.
    /// </summary>
    /// <param name="conn">SQLite connection</param>
    /// <param name="season">Watched episode season</param>
    /// <param name="episode">Watched episode nr</param>
    private static void SaveIntoDatabase(SQLiteConnection conn, int season, int episode)
    {
        using SQLiteCommand set_seen = conn.CreateCommand();
        string set_seen_query = $"update episodes set seen=1 WHERE season = {season} and episode = {episode}";

        set_seen.CommandText = set_seen_query;
        set_seen.ExecuteNonQuery();
    }


    private static void Main(string[] args)
    {
        string myUrl;
        int rndSeason;
        int rndEpisode;


        SQLiteConnection conn = CreateConnection();

        if (File.Exists(filePath))
        {
            Console.WriteLine("Excel file present");
            // file exists -> add the items in the DB
            foreach (var line in File.ReadLines(filePath))
            {
                Console.WriteLine(line);
                // get the values
                string[] values = line.Split('-');
                // Each line is split on '-' and fields 3 and 5 are read as season and episode; a
                // line with fewer than six fields throws here.
                int seenSeason = Convert.ToInt16(values[3]);
                int seenEpisode = Convert.ToInt16(values[5]);

                SaveIntoDatabase(conn, seenSeason, seenEpisode);
                Console.WriteLine(seenSeason);
                Console.WriteLine(seenEpisode);
            }

            // at the end, rename file to avoid processing it every time, replacing an earlier one
            File.Move(filePath, filePath + "_converted.csv", true);
        }


        if (Convert.ToInt32(RunSqlQuery(conn, "SELECT COUNT() as result FROM episodes WHERE seen = 0;")) == 0)
        {
            Console.WriteLine("all episodes watched");
            return;
        }

        bool done = false;
        do
        {
            done = false;
            // generate a season + episode nr
            string season_query = "SELECT COUNT(DISTINCT season) as result FROM episodes;";
            // Seasons are assumed to be numbered 1..N with no gaps, so the count of distinct
            // seasons is used as the highest season number; r.Next's upper bound is exclusive,
            // hence the +1.
            int nrSeason = Convert.ToInt32(RunSqlQuery(conn, season_query));
            Random r = new Random();
            rndSeason = r.Next(1, nrSeason + 1);
            Console.WriteLine("random season: " + rndSeason);

            string episode_query = $"SELECT COUNT() as result FROM episodes WHERE season = {rndSeason};";
            int nrEpisode = Convert.ToInt32(RunSqlQuery(conn, episode_query));
            // Likewise assumes episodes within a season are numbered 1..count; with 22 rows in the
            // season this yields 1 to 22.
            rndEpisode = r.Next(1, nrEpisode + 1);
            Console.WriteLine("random episode: " + rndEpisode);


            // generate the URL from DB
            string url_query = $"SELECT url as result FROM episodes WHERE season = {rndSeason} and episode = {rndEpisode};";
            myUrl = Convert.ToString(RunSqlQuery(conn, url_query));

            string query_seen = $"SELECT seen as result FROM episodes WHERE season = {rndSeason} and episode = {rndEpisode};";
            // RunSqlQuery returns false when no row matches, so a missing season/episode pair is
            // treated as unwatched and ends the loop.
            if (Convert.ToBoolean(RunSqlQuery(conn, query_seen)))
            {
                done = true;
                Console.WriteLine("already watched");
            }
        } while (done);

        // send the message to the default browser
        
        Console.WriteLine("urlGenerated " + myUrl);
        Openit(myUrl);
        // Marked as watched after the browser is launched, so a launch failure that throws leaves
        // it unmarked.
        SaveIntoDatabase(conn, rndSeason, rndEpisode);
    }
}
