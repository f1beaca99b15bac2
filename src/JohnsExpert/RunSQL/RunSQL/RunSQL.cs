/*
 * Runs either a SQL text file or a stored procedure described in a file against an Oracle
 * database, and prints the results to the console. Main checks the argument count, builds a RunSQL
 * from the arguments and calls Execute. Execute gets the password from a configuration manager,
 * opens the connection, enables DBMS output and then either prints query rows as comma-separated
 * lines or runs the procedure. The static sqlPath and outputValues are shared with Main, which
 * prints them once Execute has returned. The integer that Main returns becomes the process exit
 * code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;
using Oracle.ManagedDataAccess.Client;

namespace QuavoVel
{
  class RunSQL
  {
    /// <summary>
    /// Main's switch matches these exact values to decide what to print; success is the positive
    /// 9000 and both failures are negative.
    /// </summary>
    enum ReturnCode
    {
      COMMAND_SUCCEEDED = 9000,
      COMMAND_FAILED = -9001,
      ARGUMENT_MISSING = -9002
    }

    readonly CommandType commandType = CommandType.Text;
    readonly string configurationPath = string.Empty;
    readonly string dataSource = string.Empty;
    readonly string login = string.Empty;
    /// <summary>
    /// Static so Main can still name the file in its failure message after the instance is gone; it
    /// stays empty if the arguments are missing.
    /// </summary>
    static string sqlPath = string.Empty;
    /// <summary>
    /// BuildStoredProcedureCommand adds each OUT parameter here with an empty value, Execute
    /// overwrites them with the returned values, and Main prints each pair on success.
    /// </summary>
    static readonly Dictionary<string, string> outputValues = new Dictionary<string, string>();

    /// <summary>
    /// Main guarantees at least three arguments. The optional fourth is case-insensitive and
    /// defaults to Text; any other word throws, which Main reports as COMMAND_FAILED.
    /// </summary>
    private RunSQL(string[] args)
    {
      this.login = args[0].Trim();
      this.dataSource = args[1].Trim();
      sqlPath = args[2].Trim();
      if (args.Length > 3)
      {
        switch (args[3].ToUpper().Trim())
        {
          case "STOREDPROCEDURE":
            this.commandType = CommandType.StoredProcedure;
            break;

          case "TEXT":
            this.commandType = CommandType.Text;
            break;

          default:
            throw new Exception("Invalid Command Type: " + args[3].Trim());
        }
      }

      // The XML configuration is located beside the entry assembly, not in the working directory.
      DirectoryInfo di = new FileInfo(Assembly.GetEntryAssembly().Location).Directory;
      string directoryPath = di.ToString();
      this.configurationPath = Path.Combine(directoryPath, "EPBatchFacility.xml");
    }

    static int Main(string[] args)
    {
      var returnCode = (int) ReturnCode.COMMAND_FAILED;

      if (args.Length < 3)
      {
        returnCode = (int) ReturnCode.ARGUMENT_MISSING;
      }
      else
      {
        try
        {
          RunSQL runSql = new RunSQL(args);
          returnCode = runSql.Execute();
        }
        catch (Exception ex)
        {
          Console.WriteLine(ex.Message);
          returnCode = (int) ReturnCode.COMMAND_FAILED;
        }
      }

      string fullPath = "[" + sqlPath + "]";
      switch (returnCode)
      {
        case (int) ReturnCode.ARGUMENT_MISSING:
          Console.WriteLine("Usage: [user] [data source] [sql path] ['storedprocedure' | 'text']");
          break;

        case (int) ReturnCode.COMMAND_FAILED:
          Console.WriteLine("Command failed for file " + fullPath);
          break;

        // Reached only on COMMAND_SUCCEEDED; in text mode outputValues is empty, so nothing extra
        // is printed.
        default:
          foreach (string key in outputValues.Keys)
          {
            Console.WriteLine(key + " = " + outputValues[key]);
          }
          break;
      }

      return returnCode;
    }

    /// <summary>
    /// Each non-blank line is one of three forms: "STOREDPROC,name", "IN,name,type,value..." (at
    /// least four fields) or "OUT,name,type" (at least three). Names and types are uppercased, and
    /// a duplicate name throws from Dictionary.Add.
    /// </summary>
    void BuildStoredProcedureCommand(OracleCommand command)
    {
      string line = string.Empty;
      StreamReader streamReader = new StreamReader(sqlPath);
      string procedureName = string.Empty;
      List<string> parameterNameList = new List<string>();
      Dictionary<string, OracleDbType> parameterTypeDict = new Dictionary<string, OracleDbType>();
      Dictionary<string, ParameterDirection> parameterDirectionDict = new Dictionary<string, ParameterDirection>();
      Dictionary<string, string> parameterValueDict = new Dictionary<string, string>();

      while ((line = streamReader.ReadLine()) != null)
      {
        // Only the whole line is trimmed, so spaces around the commas stay inside the key, name
        // and type; "IN, P1,..." gives the name " P1".
        string[] lineItems = line.Trim().Split(',');
        string key = lineItems[0].ToUpper();
        if (key.Equals("STOREDPROC"))
        {
          if (lineItems.Length != 2)
          {
            throw new Exception("Invalid STOREDPROC definition.");
          }

          procedureName = lineItems[1].ToUpper();
        }
        else if (key.Equals("IN") && lineItems.Length > 3 || key.Equals("OUT") && lineItems.Length > 2)
        {
        string name = lineItems[1].ToUpper();
        parameterNameList.Add(name);

        parameterTypeDict.Add(name, OracleTypeForTypeString(lineItems[2].ToUpper()));
        parameterDirectionDict.Add(name, key == "IN" ? ParameterDirection.Input : ParameterDirection.Output);
        if (key.Equals("OUT"))
        {
          outputValues.Add(name, string.Empty);
        }


        // Fields after the type are joined again with commas, so "IN,P_NOTE,VARCHAR2,a, b" gives
        // the value "a,b", because each piece is trimmed.
        StringBuilder sb = new StringBuilder();
        for (int itemIndex = 3; itemIndex < lineItems.Length; itemIndex++)
        {
          if (sb.Length > 0)
          {
            sb.Append(",");
          }

          sb.Append(lineItems[itemIndex].Trim());
        }

        parameterValueDict.Add(name, sb.ToString());
        }
        
        else
        {
          if (!line.Trim().Equals(string.Empty))
          {
            throw new Exception("Invalid Parameter Definition.");
          }
        }
      }

      // Parameters are added in file order, which matters because ODP.NET binds by position unless
      // BindByName is set.
      command.CommandText = procedureName;
      foreach (string name in parameterNameList)
      {
        var parameter = new OracleParameter(name, parameterTypeDict[name])
        {
          Direction = parameterDirectionDict[name]
        };
        
        // Output parameters get no value, while input values are passed as the strings read from
        // the file.
        if (!parameter.Direction.Equals(ParameterDirection.Output))
        {
          parameter.Value = parameterValueDict[name];
        }
      
        command.Parameters.Add(parameter);
      }
    }

    int Execute()
    {
      int returnCode = (int) ReturnCode.COMMAND_FAILED;
      JohnsEPLibrary.ConfigurationManager configurationManager = JohnsEPLibrary.ConfigurationManager.Instance;
      configurationManager.Initialize(this.configurationPath);
      // The login is passed as both arguments. A failure here happens before the try block, so it
      // reaches Main's catch.
      var password = configurationManager.PasswordForKey(login, login);
      string connectionString = string.Format("Data Source={0};User ID={1};Password={2}", this.dataSource, this.login, password);
      OracleConnection connection = new OracleConnection(connectionString);
      // Prints any informational messages the server sends while the connection is in use.
      connection.InfoMessage += this.DbConnection_InfoMessage;

      try
      {
        connection.Open();
        DbmsOutputHelper.EnableDbmsOutput(connection);

        OracleCommand command = connection.CreateCommand();
        command.CommandType = this.commandType;
        if (commandType == CommandType.Text)
        {
          command.CommandText = File.ReadAllText(sqlPath);
        }
        else
        {
          BuildStoredProcedureCommand(command);
        }

        if (commandType == CommandType.Text)
        {
          // The header is printed only before the first row, so a query that returns no rows
          // prints nothing. Values are joined without quoting, so a comma inside a value is not
          // escaped.
          OracleDataReader dataReader = command.ExecuteReader();
          bool headerWrittenFlag = false;
          StringBuilder stringBuilder = null;
          while (dataReader.Read())
          {
            if (!headerWrittenFlag)
            {
              stringBuilder = new StringBuilder();
              for (int headerIndex = 0; headerIndex < dataReader.FieldCount; headerIndex++)
              {
                if (stringBuilder.Length > 0)
                {
                  stringBuilder.Append(',');
                }

                stringBuilder.Append(dataReader.GetName(headerIndex));
              }

              Console.WriteLine(stringBuilder.ToString());
              headerWrittenFlag = true;
            }

            stringBuilder = new StringBuilder();
            for (int valueIndex = 0; valueIndex < dataReader.FieldCount; valueIndex++)
            {
              if (stringBuilder.Length > 0)
              {
                stringBuilder.Append(',');
              }

              stringBuilder.Append(dataReader.GetValue(valueIndex).ToString());
            }

            Console.WriteLine(stringBuilder.ToString());
          }
        }
        else
        {
          command.ExecuteNonQuery();
          var dbmsOutput = DbmsOutputHelper.ReadDbmsOutput(connection, 100);
          foreach (string outputRow in dbmsOutput)
          {
            Console.WriteLine(outputRow);
          }

          if (outputValues.Count > 0)
          {
            // The loop iterates over a copy because writing to outputValues while enumerating its
            // own Keys would invalidate the enumerator.
            Dictionary<string, string> outputValuesCopy = new Dictionary<string, string>(outputValues);
            foreach (string name in outputValuesCopy.Keys)
            {
              outputValues[name] = command.Parameters[name].Value.ToString();
            }
          }
        }

        returnCode = (int) ReturnCode.COMMAND_SUCCEEDED;
      }
      catch (Exception ex)
      {
        // Errors from opening, parsing or running end up here, and COMMAND_FAILED makes Main print
        // its failure line as well.
        Console.WriteLine(ex.Message);
        returnCode = (int) ReturnCode.COMMAND_FAILED;
      }
      finally
      {
        // Runs on success and on failure, so the connection is closed either way.
        connection.Close();
      }

      return returnCode;
    }

    /// <summary>
    /// Only VARCHAR2 and NUMBER are recognised, and NUMBER maps to Int32. Any other string, such as
    /// "DATE", falls back to Varchar2.
    /// </summary>
    OracleDbType OracleTypeForTypeString(string type)
    {
      OracleDbType oracleType = OracleDbType.Varchar2;
      if (type.Equals("VARCHAR2"))
      {
        oracleType = OracleDbType.Varchar2;
      }
      else if (type.Equals("NUMBER"))
      {
        oracleType = OracleDbType.Int32;
      }

      return oracleType;
    }

    void DbConnection_InfoMessage(object sender, OracleInfoMessageEventArgs e)
    {
      Console.WriteLine(e.Source + ": " + e.Message);
    }
  }
}
