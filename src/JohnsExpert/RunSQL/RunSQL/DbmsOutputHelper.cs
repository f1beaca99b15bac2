/*
 * Enables and drains the server's DBMS_OUTPUT buffer through stored procedure calls on an open
 * connection. EnableDbmsOutput must run before the code whose output is wanted. ReadDbmsOutput
 * then calls GET_LINE repeatedly, reusing one command and its two output parameters, and collects
 * lines until the buffer reports no more or maxLines is reached.
 */
using System.Collections.Generic;
using System.Data;
using Oracle.ManagedDataAccess.Client;

namespace QuavoVel
{
  static class DbmsOutputHelper
  {
    public static void EnableDbmsOutput(OracleConnection connection)
    {
      OracleCommand command = connection.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "DBMS_OUTPUT.ENABLE";
      command.ExecuteNonQuery();
    }

    public static List<string> ReadDbmsOutput(OracleConnection connection, int maxLines)
    {
      List<string> lines = new List<string>();
      OracleCommand command = connection.CreateCommand();
      command.CommandType = CommandType.StoredProcedure;
      command.CommandText = "DBMS_OUTPUT.GET_LINE";
      OracleParameter line = new OracleParameter("LINE", OracleDbType.Varchar2)
      {
        Direction = ParameterDirection.Output,
        Size = 32767
      };
      OracleParameter status = new OracleParameter("STATUS", OracleDbType.Int32)
      {
        Direction = ParameterDirection.Output
      };
      command.Parameters.Add(line);
      command.Parameters.Add(status);

      // A maxLines of zero or less returns an empty list without calling the server.
      while (lines.Count < maxLines)
      {
        command.ExecuteNonQuery();
        // A STATUS other than 0 means no line was returned, so LINE is read only after a 0 status.
        if (!status.Value.ToString().Equals("0"))
        {
          break;
        }

        lines.Add(line.Value.ToString());
      }

      return lines;
    }
  }
}
