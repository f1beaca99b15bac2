/*
 * Runs the built RunSQL.dll in a child dotnet process and checks its exit code and standard output
 * lines. The arguments are a login, a data source, a SQL file path and a command type. Each test
 * writes its SQL or procedure definition to a temp file through Write and passes that path to Run.
 * Successful runs are expected to exit with 40, usage errors with 214 and command failures with
 * 215.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace QuavoVel.Tests
{
  public class RunSQLTests
  {
    const string DataSource = "localhost/runsql";

    static string Write(string text)
    {
      string path = Path.GetTempFileName();
      File.WriteAllText(path, text);
      return path;
    }

    /// <summary>
    /// Run asserts the exit code itself, then trims trailing newlines and splits on '\n'. Empty
    /// output therefore yields one empty string.
    /// </summary>
    static string[] Run(int exitCode, params string[] args)
    {
      ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RunSQL.dll"));
      foreach (string arg in args)
      {
        start.ArgumentList.Add(arg);
      }

      // All output is read before WaitForExit, so the child cannot stall on a full stdout pipe.
      using (Process process = Process.Start(start))
      {
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(exitCode, process.ExitCode);
        return output.TrimEnd('\n').Split('\n');
      }
    }

    [Fact]
    public void QueryPrintsHeaderAndRows()
    {
      string path = Write("SELECT 'a,b' AS pair, 2 AS n UNION ALL SELECT 'c', 3");
      // The field a,b is printed without quoting, so the row reads a,b,2 and is indistinguishable
      // from three fields.
      Assert.Equal(new[] { "pair,n", "a,b,2", "c,3" }, Run(40, "runsql", DataSource, path, "Text"));
    }

    [Fact]
    public void ProcedurePrintsNoticesOutputLinesAndOutValues()
    {
      // This first run only creates the greet function; its output is ignored, but it must still
      // exit with 40.
      Run(40, "runsql", DataSource, Write(
        "CREATE OR REPLACE FUNCTION greet(p_name varchar, p_count numeric, OUT greeting varchar, OUT doubled numeric) AS $$\n"
        + "BEGIN\n"
        + "  PERFORM dbms_output.put_line('hello ' || p_name);\n"
        + "  PERFORM dbms_output.put_line('count ' || p_count);\n"
        + "  RAISE NOTICE 'greeting %', p_name;\n"
        + "  greeting := 'Hi, ' || p_name;\n"
        + "  doubled := p_count * 2;\n"
        + "END $$ LANGUAGE plpgsql"));
      // The expected lines list the notice first, then the DBMS_OUTPUT lines, then each OUT
      // parameter as NAME = value. The value written as "Ann, Bo" comes back as "Ann,Bo".
      string path = Write("STOREDPROC,GREET\nIN,P_NAME,VARCHAR2,Ann, Bo\nIN,P_COUNT,NUMBER,21\nOUT,GREETING,VARCHAR2\nOUT,DOUBLED,NUMBER\n");
      string[] expected = { "NOTICE: greeting Ann,Bo", "hello Ann,Bo", "count 21", "GREETING = Hi, Ann,Bo", "DOUBLED = 42" };
      Assert.Equal(expected, Run(40, "runsql", DataSource, path, "storedprocedure"));
    }

    [Fact]
    public void MissingArgumentsPrintUsage()
    {
      string[] expected = { "Usage: [user] [data source] [sql path] ['storedprocedure' | 'text']" };
      // Only the login and data source are given, so the path and command type are missing.
      Assert.Equal(expected, Run(214, "runsql", DataSource));
    }

    [Theory]
    [InlineData("runsql", "SELECT 1", "bogus", "Invalid Command Type: bogus")]
    [InlineData("runsql", "STOREDPROC,A,B", "storedprocedure", "Invalid STOREDPROC definition.")]
    [InlineData("runsql", "STOREDPROC,A\nIN,X,NUMBER", "storedprocedure", "Invalid Parameter Definition.")]
    [InlineData("nobody", "SELECT 1", "text", "28P01: password authentication failed for user \"nobody\"")]
    public void FailuresPrintTheirMessageAndTheFile(string login, string text, string commandType, string message)
    {
      // Every failure prints its message followed by a line naming the temp file. The nobody login
      // fails at connection with PostgreSQL's 28P01 error.
      string path = Write(text);
      string[] expected = { message, "Command failed for file [" + path + "]" };
      Assert.Equal(expected, Run(215, login, DataSource, path, commandType));
    }
  }
}
