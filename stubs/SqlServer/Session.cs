// Stands in for SQL Server: one client connection. PRELOGIN, LOGIN7 (opens a MariaDB session with the login's
// credentials), SQL batches, RPC (sp_executesql and procedures by name) and transaction-manager requests, each
// handed to MariaDB through MySqlConnector and answered with the token stream SqlClient expects.
using System.Buffers.Binary;
using System.Data;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

/// <summary>An error reported to the client with a SQL Server error number.</summary>
sealed class StandInException(int number, string message) : Exception(message)
{
	public int Number { get; } = number;
}

/// <summary>One RPC parameter as the client sent it.</summary>
sealed class RpcParam
{
	public string Name;
	public byte Status;
	public TypeInfo Type;
	public object Value;
	public bool IsOutput => (Status & 0x01) != 0; // fByRefValue
}

sealed class Session(TcpClient client, string dbHost, int dbPort)
{
	static int _lastSpid = 50;
	readonly string _serverName = Environment.MachineName;
	TdsWire _wire;
	TokenWriter _w;
	MySqlConnection _db;
	string _user = "", _database = "";
	long _transaction, _lastTransaction; // descriptor of the open transaction (0: none)

	const string ProcedureParametersQuery =
		"SELECT r.ROUTINE_NAME, p.PARAMETER_NAME, p.PARAMETER_MODE FROM information_schema.ROUTINES r " +
		"LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA AND p.SPECIFIC_NAME = r.SPECIFIC_NAME " +
		"AND p.ROUTINE_TYPE = 'PROCEDURE' AND p.ORDINAL_POSITION > 0 " +
		"WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_TYPE = 'PROCEDURE' AND r.ROUTINE_NAME = @name " +
		"ORDER BY p.ORDINAL_POSITION";

	public void Run()
	{
		var spid = (ushort)Interlocked.Increment(ref _lastSpid);
		try
		{
			using (client)
			{
				_wire = new TdsWire(client.GetStream(), spid);
				_w = new TokenWriter(_wire);
				while (_wire.ReadMessage(out byte type, out byte status, out byte[] payload))
				{
					if (type == Tds.PreLogin) { PreLogin(); continue; }
					if (type == Tds.Login7) { if (Login(payload)) continue; return; }
					if (_db == null) return;
					// Only the plain reset bit is tested; a reset that asks to keep the
					// transaction does nothing here, while SQL Server resets the session and keeps
					// the transaction.
					if ((status & Tds.StatusResetConnection) != 0) ResetConnection();
					try
					{
						switch (type)
						{
							case Tds.SqlBatch: Batch(payload); break;
							case Tds.Rpc: Rpc(payload); break;
							case Tds.TransactionManager: TransactionRequest(payload); break;
							// Answers the cancel request with a DONE carrying the attention flag
							// but stops nothing, since each request here has already run to its
							// end; SQL Server cancels the request still running.
							case Tds.Attention: _w.Done(Tds.TokDone, Tds.DoneAttn, 0, 0); break;
							default: throw new StandInException(50000, $"TDS packet type {type} is not supported by the SQL Server stand-in");
						}
					}
					catch (Exception e) when (e is not IOException and not SocketException)
					{
						WriteError(e, "");
						_w.Done(Tds.TokDone, Tds.DoneError, 0, 0);
					}
					_w.Flush(true);
					if (_db.State != ConnectionState.Open) return;
				}
			}
		}
		catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
		catch (Exception e) { Program.Log($"session {spid}: {e}"); }
		finally { _db?.Dispose(); }
	}

	#region login
	void PreLogin()
	{
		// options VERSION, ENCRYPTION, INSTOPT, MARS (token, big-endian offset, big-endian length), then 0xFF, then data
		byte[] answer =
		{
			0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
			12, 0, 0x07, 0xD0, 0, 0, // version 12.0.2000
			0x02, // ENCRYPT_NOT_SUP
			0x00, // instance ok
			0x00, // no MARS
		};
		// Always answers that encryption is not supported and that there is no MARS, whatever the
		// client asked; SQL Server can negotiate TLS encryption and MARS.
		_w.Bytes(answer);
		_w.Flush(true);
	}

	bool Login(byte[] p)
	{
		string Field(int at, bool password = false)
		{
			int offset = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at));
			int chars = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2));
			byte[] bytes = p.AsSpan(offset, chars * 2).ToArray();
			if (password) // MS-TDS 2.2.6.4: each byte had its nibbles swapped, then was XORed with 0xA5
				for (int i = 0; i < bytes.Length; i++) { int b = bytes[i] ^ 0xA5; bytes[i] = (byte)(b << 4 | b >> 4); }
			return Encoding.Unicode.GetString(bytes);
		}
		int requestedSize = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8));
		_user = Field(40);
		_database = Field(68);
		var options = new MySqlConnectionStringBuilder
		{
			Server = dbHost, Port = (uint)dbPort, UserID = _user, Password = Field(44, true), Database = _database,
			AllowUserVariables = true, TreatTinyAsBoolean = true, GuidFormat = MySqlGuidFormat.None,
			ConvertZeroDateTime = true, Pooling = false, DefaultCommandTimeout = 0,
		};
		try
		{
			_db = new MySqlConnection(options.ConnectionString);
			_db.Open();
			if (_database == "") _database = Convert.ToString(Command("SELECT DATABASE()").ExecuteScalar()) ?? "";
		}
		catch (Exception e)
		{
			_db?.Dispose();
			_db = null;
			_w.Error(18456, 1, 14, $"Login failed for user '{_user}'. ({e.Message})", _serverName, "", 1);
			_w.Done(Tds.TokDone, Tds.DoneError, 0, 0);
			_w.Flush(true);
			return false;
		}
		int size = requestedSize == 0 ? 4096 : Math.Clamp(requestedSize, 512, 32767);
		_w.EnvChange(1, _database, "master");
		_w.EnvChange(7, Tds.Collation, Array.Empty<byte>());
		const string program = "Microsoft SQL Server";
		_w.U8(Tds.TokLoginAck);
		_w.U16(1 + 4 + 1 + program.Length * 2 + 4);
		_w.U8(1); // SQL_TSQL
		_w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
		_w.BVarChar(program);
		_w.Bytes(new byte[] { 12, 0, 0x07, 0xD0 });
		_w.EnvChange(4, size.ToString(), _wire.PacketSize.ToString());
		_w.Done(Tds.TokDone, 0, 0, 0);
		_w.Flush(true);
		_wire.PacketSize = size;
		return true;
	}

	/// <summary>A pooled connection is being reused: end what the previous user left open.</summary>
	void ResetConnection()
	{
		if (Program.Trace) Program.Log($"{_user}: reset connection{(_transaction != 0 ? ", rolling back the open transaction" : "")}");
		// Only an open transaction is ended on reset; SQL Server's connection reset also clears
		// session state such as SET options and temporary tables, which stay as they are in the
		// MariaDB session.
		if (_transaction == 0) return;
		try { Command("ROLLBACK").ExecuteNonQuery(); } catch (MySqlException) { }
		_transaction = 0;
	}
	#endregion

	#region requests
	void Batch(byte[] payload)
	{
		var r = new PayloadReader(payload);
		r.SkipAllHeaders();
		string sql = r.Ucs2((r.Length - r.Pos) / 2);
		try
		{
			long affected = Execute(TranslateSql(sql), null, Tds.TokDone);
			_w.Done(Tds.TokDone, affected >= 0 ? Tds.DoneCount : (ushort)0, 0, Math.Max(affected, 0));
		}
		catch (Exception e) when (e is not IOException and not SocketException)
		{
			WriteError(e, "");
			_w.Done(Tds.TokDone, Tds.DoneError, 0, 0);
		}
	}

	void Rpc(byte[] payload)
	{
		var r = new PayloadReader(payload);
		r.SkipAllHeaders();
		var calls = new List<(string Name, List<RpcParam> Params)>();
		while (!r.AtEnd)
		{
			int nameLength = r.U16();
			// Only procedure id 10 is mapped; SQL Server also runs the other well-known ids such
			// as sp_prepare and sp_execute, which here get a name that no procedure lookup finds.
			string name = nameLength != 0xFFFF ? r.Ucs2(nameLength) : r.U16() is var id && id == 10 ? "sp_executesql" : $"(procedure id {id})";
			r.U16(); // option flags
			var ps = new List<RpcParam>();
			while (!r.AtEnd && r.Peek() is not (0xFF or 0xFE or 0x80))
			{
				var p = new RpcParam { Name = r.BVarChar(), Status = r.U8() };
				p.Type = TypeInfo.Read(r);
				p.Value = p.Type.ReadValue(r);
				ps.Add(p);
			}
			calls.Add((name, ps));
			if (!r.AtEnd) r.U8(); // batch separator
		}
		for (int i = 0; i < calls.Count; i++)
		{
			ushort more = i < calls.Count - 1 ? Tds.DoneMore : (ushort)0;
			try
			{
				if (calls[i].Name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) ExecuteSql(calls[i].Params, more);
				else CallProcedure(calls[i].Name, calls[i].Params, more);
			}
			catch (Exception e) when (e is not IOException and not SocketException)
			{
				WriteError(e, calls[i].Name);
				_w.Done(Tds.TokDoneProc, (ushort)(Tds.DoneError | more), 0, 0);
			}
		}
	}

	/// <summary>sp_executesql: statement, declarations, then values; each @Name becomes the MariaDB user variable @Name.</summary>
	void ExecuteSql(List<RpcParam> ps, ushort more)
	{
		string statement = ps.Count > 0 ? Convert.ToString(ps[0].Value) : "";
		// The declaration string in the second parameter is skipped, so declared types are not
		// checked against the values as SQL Server does.
		var values = ps.Skip(2).ToList();
		if (values.Count > 0)
		{
			var args = values.Select((p, i) => new KeyValuePair<string, object>($"@__p{i}", p.Value)).ToList();
			Command("SET " + string.Join(", ", values.Select((p, i) => $"{UserVariable(p.Name)} = @__p{i}")), args).ExecuteNonQuery();
		}
		long affected = Execute(TranslateSql(statement), null, Tds.TokDoneInProc);
		if (affected >= 0) _w.Done(Tds.TokDoneInProc, Tds.DoneMore | Tds.DoneCount, 0, affected);
		var outputs = values.Where(p => p.IsOutput).ToList();
		object[] outValues = outputs.Count == 0 ? Array.Empty<object>() : SelectRow(outputs.Select(p => UserVariable(p.Name)));
		FinishProcedure(ps, outputs, outValues, more);
	}

	/// <summary>A procedure by name: parameters bound by name to the declared ones, OUT/INOUT through user variables.</summary>
	void CallProcedure(string rpcName, List<RpcParam> ps, ushort more)
	{
		string name = ProcedureName(rpcName), routine = null;
		var declared = new List<(string Name, string Mode)>();
		using (var reader = Command(ProcedureParametersQuery, [new("@name", name)]).ExecuteReader())
			while (reader.Read())
			{
				routine = reader.GetString(0);
				if (!reader.IsDBNull(1)) declared.Add((reader.GetString(1), reader.GetString(2)));
			}
		if (routine == null) throw new StandInException(2812, $"Could not find stored procedure '{name}'.");

		var bound = new RpcParam[declared.Count];
		foreach (var p in ps)
		{
			int i = declared.FindIndex(d => d.Name.Equals(p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
			if (i < 0) throw new StandInException(8145, $"{p.Name} is not a parameter for procedure {name}.");
			if (bound[i] != null) throw new StandInException(8143, $"Parameter '{p.Name}' was supplied multiple times.");
			bound[i] = p;
		}
		var args = new List<string>();
		var sets = new List<string>();
		var values = new List<KeyValuePair<string, object>>();
		var variables = new Dictionary<RpcParam, string>();
		for (int i = 0; i < declared.Count; i++)
		{
			string value = bound[i] == null || declared[i].Mode == "OUT" ? "NULL" : $"@__p{i}";
			if (value != "NULL") values.Add(new(value, bound[i].Value));
			if (declared[i].Mode == "IN") { args.Add(value); continue; }
			string variable = $"@__o{i}";
			sets.Add($"{variable} = {(declared[i].Mode == "INOUT" ? value : "NULL")}");
			args.Add(variable);
			if (bound[i] != null) variables[bound[i]] = variable;
		}
		string sql = (sets.Count > 0 ? "SET " + string.Join(", ", sets) + "; " : "") +
			$"CALL `{routine.Replace("`", "``")}`({string.Join(", ", args)})";
		long affected = Execute(sql, values, Tds.TokDoneInProc);
		if (affected >= 0) _w.Done(Tds.TokDoneInProc, Tds.DoneMore | Tds.DoneCount, 0, affected);

		var outputs = ps.Where(p => p.IsOutput).ToList();
		var read = outputs.Where(variables.ContainsKey).ToList();
		object[] readValues = read.Count == 0 ? Array.Empty<object>() : SelectRow(read.Select(p => variables[p]));
		object[] outValues = outputs.Select(p => variables.ContainsKey(p) ? readValues[read.IndexOf(p)] : p.Value).ToArray();
		FinishProcedure(ps, outputs, outValues, more);
	}

	/// <summary>RETURNSTATUS 0, a RETURNVALUE per output parameter (name and type as the client sent them), DONEPROC.</summary>
	void FinishProcedure(List<RpcParam> all, List<RpcParam> outputs, object[] values, ushort more)
	{
		_w.U8(Tds.TokReturnStatus);
		// The return status is always 0; SQL Server returns the value of the procedure's RETURN
		// statement.
		_w.I32(0);
		for (int i = 0; i < outputs.Count; i++)
		{
			// Output parameters may come back in another type than the one sent: date, datetime2
			// and datetimeoffset as datetime, money as decimal(19,4), and other unlisted types as
			// nvarchar(max), where SQL Server keeps the parameter's own type.
			var type = outputs[i].Type.ForReturn();
			_w.U8(Tds.TokReturnValue);
			_w.U16(all.IndexOf(outputs[i]));
			_w.BVarChar(outputs[i].Name);
			_w.U8(0x01); // output parameter
			_w.I32(0); // user type
			_w.U16(0x0001); // nullable
			type.WriteTypeInfo(_w);
			type.WriteValue(_w, values[i]);
		}
		_w.Done(Tds.TokDoneProc, more, 0, 0);
	}

	void TransactionRequest(byte[] payload)
	{
		var r = new PayloadReader(payload);
		r.SkipAllHeaders();
		int request = r.U16();
		try
		{
			switch (request)
			{
				case 5: // TM_BEGIN_XACT
					Begin(r.U8());
					break;
				case 7: // TM_COMMIT_XACT
				case 8: // TM_ROLLBACK_XACT
					string name = r.BVarChar();
					byte flags = r.AtEnd ? (byte)0 : r.U8();
					if (request == 8 && name != "") { Command($"ROLLBACK TO SAVEPOINT `{name.Replace("`", "``")}`").ExecuteNonQuery(); break; }
					Command(request == 7 ? "COMMIT" : "ROLLBACK").ExecuteNonQuery();
					_w.EnvChange((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(_transaction));
					_transaction = 0;
					if ((flags & 0x01) != 0) Begin(r.U8()); // fBeginXact: start the next one at once
					break;
				case 9: // TM_SAVE_XACT
					Command($"SAVEPOINT `{r.BVarChar().Replace("`", "``")}`").ExecuteNonQuery();
					break;
				default:
					throw new StandInException(50000, $"transaction manager request {request} is not supported by the SQL Server stand-in");
			}
			_w.Done(Tds.TokDone, 0, 0, 0);
		}
		catch (Exception e) when (e is not IOException and not SocketException)
		{
			WriteError(e, "");
			_w.Done(Tds.TokDone, Tds.DoneError, 0, 0);
		}
	}

	void Begin(byte isolation)
	{
		// Snapshot isolation (5) is run as REPEATABLE READ, not as a snapshot transaction as in
		// SQL Server.
		string level = isolation switch
		{
			1 => "READ UNCOMMITTED", 2 => "READ COMMITTED", 3 => "REPEATABLE READ", 4 => "SERIALIZABLE", 5 => "REPEATABLE READ", _ => null,
		};
		if (level != null) Command($"SET TRANSACTION ISOLATION LEVEL {level}").ExecuteNonQuery();
		Command("START TRANSACTION").ExecuteNonQuery();
		_transaction = ++_lastTransaction;
		_w.EnvChange(8, BitConverter.GetBytes(_transaction), Array.Empty<byte>());
	}
	#endregion

	#region MariaDB
	MySqlCommand Command(string sql, IEnumerable<KeyValuePair<string, object>> args = null)
	{
		var command = new MySqlCommand(sql, _db);
		foreach (var (name, value) in args ?? [])
			command.Parameters.AddWithValue(name, value ?? DBNull.Value);
		if (Program.Trace)
			Program.Log($"{_user}: {sql}" + string.Concat(command.Parameters.Cast<MySqlParameter>().Select(a => $" {a.ParameterName}={a.Value}")));
		return command;
	}

	/// <summary>Runs the statement(s) and streams every result set (COLMETADATA, ROW..., DONE/DONEINPROC); returns the rows affected.</summary>
	long Execute(string sql, IEnumerable<KeyValuePair<string, object>> args, byte doneToken)
	{
		using var command = Command(sql, args);
		using var reader = command.ExecuteReader();
		do
		{
			if (reader.FieldCount == 0) continue;
			var columns = reader.GetColumnSchema();
			var types = columns.Select(TypeInfo.ForColumn).ToArray();
			_w.U8(Tds.TokColMetadata);
			_w.U16(types.Length);
			for (int i = 0; i < types.Length; i++)
			{
				_w.I32(0); // user type
				_w.U16(0x0001); // nullable: SqlClient then reads the N-variant form of every type
				types[i].WriteTypeInfo(_w);
				_w.BVarChar(columns[i].ColumnName);
			}
			long rows = 0;
			var values = new object[types.Length];
			while (reader.Read())
			{
				reader.GetValues(values);
				_w.U8(Tds.TokRow);
				for (int i = 0; i < types.Length; i++) types[i].WriteValue(_w, values[i]);
				rows++;
				_w.Flush(false);
			}
			_w.Done(doneToken, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, rows);
		} while (reader.NextResult());
		return reader.RecordsAffected;
	}

	object[] SelectRow(IEnumerable<string> expressions)
	{
		using var reader = Command("SELECT " + string.Join(", ", expressions)).ExecuteReader();
		reader.Read();
		var values = new object[reader.FieldCount];
		reader.GetValues(values);
		return values;
	}

	void WriteError(Exception e, string procedure)
	{
		int number = e switch { StandInException s => s.Number, MySqlException m when m.Number > 0 => m.Number, _ => 50000 };
		bool broken = _db == null || _db.State != ConnectionState.Open;
		if (e is not MySqlException && e is not StandInException || broken) Program.Log($"{_user}: {e.GetType().Name}: {e.Message}");
		// State and line are always 1; SQL Server reports the error's own state and the line where
		// it arose.
		_w.Error(number, 1, (byte)(broken ? 20 : 16), e.Message, _serverName, procedure ?? "", 1);
	}

	static string UserVariable(string name) => "@`" + name.TrimStart('@').Replace("`", "``") + "`";

	/// <summary>`SP_X`, `dbo.SP_X` or `[dbo].[SP_X]` -> SP_X (looked up in the session's database).</summary>
	static string ProcedureName(string name)
	{
		var part = new StringBuilder();
		bool quoted = false;
		foreach (char c in name)
		{
			if (c == '[' && !quoted) quoted = true;
			else if (c == ']' && quoted) quoted = false;
			else if (c == '.' && !quoted) part.Clear();
			else part.Append(c);
		}
		return part.ToString().Trim().Trim('`', '"');
	}

	/// <summary>T-SQL [x] quoting becomes `x`; string literals, quoted names and comments are copied as they are.</summary>
	static string TranslateSql(string sql)
	{
		var o = new StringBuilder(sql.Length);
		for (int i = 0; i < sql.Length; i++)
		{
			char c = sql[i];
			char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
			int end;
			if (c is '\'' or '"' or '`')
			{
				// runs to the closing quote; a doubled quote stays inside
				for (end = i + 1; end < sql.Length; end++)
				{
					if (sql[end] != c) continue;
					if (end + 1 < sql.Length && sql[end + 1] == c) end++;
					else break;
				}
			}
			else if (c == '-' && next == '-') end = sql.IndexOf('\n', i) is var n && n < 0 ? sql.Length - 1 : n;
			else if (c == '/' && next == '*') end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal) is var n && n < 0 ? sql.Length - 1 : n + 1;
			else if (c == '[')
			{
				var name = new StringBuilder();
				for (end = i + 1; end < sql.Length; end++)
				{
					if (sql[end] == ']' && (end + 1 >= sql.Length || sql[end + 1] != ']')) break;
					if (sql[end] == ']') end++;
					name.Append(sql[end]);
				}
				o.Append('`').Append(name.Replace("`", "``")).Append('`');
				i = end;
				continue;
			}
			else { o.Append(c); continue; }
			end = Math.Min(end, sql.Length - 1);
			o.Append(sql, i, end - i + 1);
			i = end;
		}
		return o.ToString();
	}
	#endregion
}
