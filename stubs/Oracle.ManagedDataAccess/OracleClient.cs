// Stand-in for ODP.NET (Oracle.ManagedDataAccess.Client) together with the Oracle server: only the
// members that RunSQL calls, handing the work on to PostgreSQL through Npgsql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
  public enum OracleDbType
  {
    Int32,
    Varchar2
  }

  public class OracleInfoMessageEventArgs : EventArgs
  {
    public string Source { get; set; }
    public string Message { get; set; }
  }

  public class OracleParameter
  {
    public OracleParameter(string name, OracleDbType type)
    {
      this.ParameterName = name;
      this.OracleDbType = type;
    }

    public string ParameterName { get; }
    public OracleDbType OracleDbType { get; }
    public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
    public object Value { get; set; }
    public int Size { get; set; }
  }

  public class OracleParameterCollection : List<OracleParameter>
  {
    public OracleParameter this[string name]
    {
      get { return this.Find(parameter => parameter.ParameterName == name); }
    }
  }

  public class OracleConnection
  {
    readonly NpgsqlConnection connection;

    public event EventHandler<OracleInfoMessageEventArgs> InfoMessage;

    public OracleConnection(string connectionString)
    {
      DbConnectionStringBuilder oracle = new DbConnectionStringBuilder { ConnectionString = connectionString };
      // The Data Source is split on '/' into host and database for PostgreSQL, so a value without
      // a slash throws here, where ODP.NET also accepts a TNS alias.
      string[] dataSource = oracle["Data Source"].ToString().Split('/');
      NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
      {
        Host = dataSource[0],
        Database = dataSource[1],
        Username = oracle["User ID"].ToString(),
        Password = oracle["Password"].ToString()
      };
      this.connection = new NpgsqlConnection(builder.ConnectionString);
      this.connection.Notice += (sender, e) => this.InfoMessage?.Invoke(this, new OracleInfoMessageEventArgs
      {
        Source = e.Notice.Severity,
        Message = e.Notice.MessageText
      });
    }

    public void Open()
    {
      this.connection.Open();
    }

    public void Close()
    {
      this.connection.Close();
    }

    public OracleCommand CreateCommand()
    {
      return new OracleCommand(this.connection);
    }
  }

  public class OracleCommand
  {
    readonly NpgsqlConnection connection;

    internal OracleCommand(NpgsqlConnection connection)
    {
      this.connection = connection;
    }

    public CommandType CommandType { get; set; } = CommandType.Text;
    public string CommandText { get; set; }
    public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();

    public OracleDataReader ExecuteReader()
    {
      return new OracleDataReader(this.Build().ExecuteReader());
    }

    public int ExecuteNonQuery()
    {
      // Output parameters are filled in their order in the collection from the first row's
      // columns, so that order must match the function's OUT columns.
      List<OracleParameter> outputs = this.Parameters.FindAll(parameter => parameter.Direction == ParameterDirection.Output);
      using (NpgsqlDataReader reader = this.Build().ExecuteReader())
      {
        reader.Read();
        for (int index = 0; index < outputs.Count; index++)
        {
          outputs[index].Value = reader.GetValue(index);
        }
      }

      // ODP.NET returns the affected row count for INSERT, UPDATE and DELETE, but this stub always
      // returns -1.
      return -1;
    }

    NpgsqlCommand Build()
    {
      NpgsqlCommand command = new NpgsqlCommand(this.CommandText, this.connection);
      if (this.CommandType == CommandType.StoredProcedure)
      {
        List<string> placeholders = new List<string>();
        foreach (OracleParameter parameter in this.Parameters.FindAll(parameter => parameter.Direction != ParameterDirection.Output))
        {
          object value = parameter.OracleDbType == OracleDbType.Int32 ? Convert.ToInt32(parameter.Value) : parameter.Value;
          command.Parameters.Add(new NpgsqlParameter { Value = value });
          placeholders.Add("$" + command.Parameters.Count);
        }

        command.CommandText = "SELECT * FROM " + this.CommandText + "(" + string.Join(", ", placeholders) + ")";
      }

      return command;
    }
  }

  public class OracleDataReader
  {
    readonly NpgsqlDataReader reader;

    internal OracleDataReader(NpgsqlDataReader reader)
    {
      this.reader = reader;
    }

    public int FieldCount
    {
      get { return this.reader.FieldCount; }
    }

    public bool Read()
    {
      return this.reader.Read();
    }

    public string GetName(int index)
    {
      return this.reader.GetName(index);
    }

    public object GetValue(int index)
    {
      return this.reader.GetValue(index);
    }
  }
}
