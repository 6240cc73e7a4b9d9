/*
 * Wraps one SQLite connection and one current command, with two ways to run SQL. The first is
 * SetCommandText, then parameters, then Fill or ExecuteCommand. The second is BeginBatch with a
 * mode and name, then that mode's Add calls, then Execute, which generates the statement text and
 * parameters. Open2 must succeed first, since every command is bound to con_. com_ is replaced by
 * SetCommandText and Execute and cleared after they run, so parameters must be added in between.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SQLite;
using Pelvonor.Database;

namespace obvimex {
    sealed partial class SqliteHelper {
		private SQLiteConnection con_;
		private SQLiteCommand com_;
		/// <summary>
		/// mod_ and key_ come from BeginBatch; key_ is the name formatted into every generated
		/// statement.
		/// </summary>
		private BatchMode mod_;
		private string str_, key_;
		/// <summary>
		/// Parallel lists: the n-th key pairs with the n-th value, and for the condition lists also
		/// with the n-th field and operand, so entries must be appended together as the Add methods
		/// do.
		/// </summary>
		private ArrayList keyCol_;
		private ArrayList valCol_;
		private ArrayList keyWhe_;
		private ArrayList valWhe_;
		private ArrayList filWhe_;
		private ArrayList opeWhe_;
		private ArrayList keyExc_;
		private ArrayList valExc_;
		private string fSOP_ = string.Empty;
		private string fBOP_ = string.Empty;

        public SqliteHelper() {}
		
        /// <summary>
        /// Returns 0 when the connection opens and 1 on any exception, which is dropped. The path
        /// is placed between two fixed lookup strings to form the connection string.
        /// </summary>
        public int Open2(string path)
        {
            int ret = -1;
            try
            {
                con_ = new SQLiteConnection(StringTable.Get(1043521410) + path + StringTable.Get(1043521463));
				con_.Open();
				ret = 0;
            }
            catch (Exception)
            {
                ret = 1;
            }
            return ret;
        }
		
		/// <summary>
		/// Closes only an open connection. Any exception is swallowed, including the one from
		/// calling this before Open2, when con_ is still null.
		/// </summary>
		public void Close2() {
			try {
				if (con_.State == ConnectionState.Open) {
					con_.Close();
				}
			}
			catch (Exception) { }
		}


		/// <summary>
		/// Runs the command SetCommandText last prepared and loads its rows into a new DataTable
		/// named query_, which replaces the caller's table; query_ itself is not executed. Returns
		/// 0 on success and 1 on any error.
		/// </summary>
		public int Fill(string query_, ref DataTable results) {
			int ret = -1;
			results = new DataTable(query_);
            try {
                SQLiteDataReader reader_ = com_.ExecuteReader();
				results.Load(reader_);
				reader_.Close();
				ret = 0;
            }
			catch (Exception) {
				ret = 1;
			}
			return ret;
		}
		
		/// <summary>
		/// Creates a fresh command each time, so parameters added to the previous command are
		/// dropped.
		/// </summary>
		public void SetCommandText(string sql) {
			str_ = sql;
			com_ = new SQLiteCommand();
            com_.Connection = con_;
            com_.CommandText = str_;
		}
		
		public string GetCommandText() {
			return str_;
		}

		public void AddParameter(string key, object val) {
			com_.Parameters.AddWithValue(key,val);
		}
		
		/// <summary>
		/// Returns 0 on success and 10 for an SQLite error; other exceptions propagate before com_
		/// is cleared.
		/// </summary>
		public int ExecuteCommand() {
			int ret = -1;
			try {
				com_.ExecuteNonQuery();
				ret = 0;
			}
			catch(SQLiteException) {
				ret = 10;
			}
			com_ = null;
			return ret;
		}


		/// <summary>
		/// SELECT gets column lists, INSERT gets column and condition lists, UPDATE gets condition
		/// lists only, and DELETE gets search lists and clears the two key columns. Lists belonging
		/// to other modes are left as they were.
		/// </summary>
		public void BeginBatch(BatchMode mode_, string key) {
			mod_ = mode_;
			key_ = key;	
			switch (mod_) {
				default:
					break;
				case BatchMode.SELECT:
					keyCol_ = new ArrayList();
					valCol_ = new ArrayList();
					break;
				case BatchMode.INSERT:
					keyCol_ = new ArrayList();
					valCol_ = new ArrayList();
					keyWhe_ = new ArrayList(); 
					valWhe_ = new ArrayList();
					filWhe_ = new ArrayList();
					opeWhe_ = new ArrayList();
					break;
				case BatchMode.UPDATE:
					keyWhe_ = new ArrayList(); 
					valWhe_ = new ArrayList();
					filWhe_ = new ArrayList();
					opeWhe_ = new ArrayList();
					break;
				case BatchMode.DELETE:
					keyExc_ = new ArrayList(); 
					valExc_ = new ArrayList();
					fSOP_ = string.Empty;
					fBOP_ = string.Empty;
					break;
			}
		}
		
		/// <summary>
		/// Each Add method silently ignores calls made in the wrong mode, so a mismatch yields a
		/// statement without those values instead of an error.
		/// </summary>
		public void AddKeyValue(string key, object val) {
			if (mod_ != BatchMode.SELECT) return;
			keyCol_.Add(key); 
			valCol_.Add(val);
		}	
		
		public void AddInsertValue(string key, object val) {
			if (mod_ != BatchMode.INSERT) return;
			keyCol_.Add(key); 
			valCol_.Add(val);
		}
		
		public void AddUpdateField(string key, string field, object value, string operand) {
			if ((mod_ != BatchMode.INSERT) && (mod_ != BatchMode.UPDATE)) return;
			keyWhe_.Add(key); 
			filWhe_.Add(field); 
			valWhe_.Add(value); 
			opeWhe_.Add(operand); 
		}
		
		public void AddSearchKey(string key, object value) {
			if (mod_ != BatchMode.DELETE) return;
			keyExc_.Add(key); 
			valExc_.Add(value);
		}
		
		public void SetKeyColumn(string field, string result) {
			if (mod_ != BatchMode.DELETE) return;
			fSOP_ = result; 
			fBOP_ = field;
		}
		
		/// <summary>
		/// Every mode runs through ExecuteNonQuery, so SELECT mode returns no rows here. An SQLite
		/// error is rethrown as XDBException with its message and error code as text, and then
		/// nothing is reset. The DELETE lists are never reset here.
		/// </summary>
		public int Execute() {
			int ret = -1;
			com_ = new SQLiteCommand();
			com_.Connection = con_;
			switch (mod_) {
				case BatchMode.SELECT:
					select();
					break;
				case BatchMode.INSERT:
					insert();
					break;
				case BatchMode.UPDATE:
					update();
					break;
				case BatchMode.DELETE:
					delete();
					break;
			}
			try {
				com_.ExecuteNonQuery();
                ret = 0;
            }
            catch (SQLiteException myErr) {
                ret = 1;
				throw new XDBException(myErr.Message, myErr.ErrorCode.ToString());
            }
			com_ = null;
			keyCol_ = null;
			valCol_ = null;
			keyWhe_ = null; 
			filWhe_ = null;
			valWhe_ = null;
			opeWhe_ = null;	
			return ret;
		}
		
		/// <summary>
		/// For keys a and b, the pattern is filled with key_, then 'a' and 'b' joined by a
		/// separator, then their prefixed parameter names. Values bind by those same names, so keys
		/// and values must line up one to one.
		/// </summary>
		private void select()
        {
			string sql_ = StringTable.Get(1043521453);
			int i, N;
			int j;
			string strKeyCol = string.Empty;
			string strParameter = string.Empty;
			
			for (i = 0, N = keyCol_.Count; i < N; i++) {
				if ((i + 1) < N) {
					strKeyCol = strKeyCol + keyCol_[i]?.ToString() + StringTable.Get(1043518051);
					strParameter = strParameter + StringTable.Get(1043521396) + keyCol_[i]?.ToString() + StringTable.Get(1043518051);
				}
				else {
					strKeyCol = strKeyCol + keyCol_[i]?.ToString();
					strParameter = strParameter + StringTable.Get(1043521396) + keyCol_[i]?.ToString();
				}
			}
			
			str_ = string.Format(sql_, key_, strKeyCol, strParameter);
			com_.CommandText = str_;
			com_.Parameters.Clear();
			
			for (j = 0, N = valCol_.Count; j < N; j++) {
				com_.Parameters.AddWithValue(StringTable.Get(1043521396) + keyCol_[j]?.ToString(), valCol_[j]);
			}
        }

		private void insert() {
            string sql_ = StringTable.Get(1043521404);
			int i, N;
			int j;
			string strSetKeyArg = string.Empty;
			string strWhereKeyArg = string.Empty;
			
			for (i = 0, N = keyCol_.Count; i < N; i++) {
				if ((i + 1) < N) {
					strSetKeyArg = strSetKeyArg + keyCol_[i]?.ToString() + StringTable.Get(1043521280) + keyCol_[i]?.ToString() + StringTable.Get(1043518051);
				}
				else {
					strSetKeyArg = strSetKeyArg + keyCol_[i]?.ToString() + StringTable.Get(1043521280) + keyCol_[i]?.ToString() + StringTable.Get(1043521293);
				}
			}
			
			// Each condition's parameter name is its key plus its index, so the same key used
			// twice, such as id, binds as id0 and id1 without clashing. With no conditions, a
			// fixed lookup string replaces the clause.
			for (i = 0, N = keyWhe_.Count; i < N; i++) {
				strWhereKeyArg = strWhereKeyArg + keyWhe_[i]?.ToString() + StringTable.Get(1043521293) + filWhe_[i]?.ToString() + StringTable.Get(1043521333) + keyWhe_[i]?.ToString() + i.ToString() + StringTable.Get(1043521293) + opeWhe_[i]?.ToString() + StringTable.Get(1043521293);
			}
			if (strWhereKeyArg.Trim().Equals(string.Empty)) {
				strWhereKeyArg = StringTable.Get(1043521340);
			}
			
			str_ = string.Format(sql_, key_, strSetKeyArg, strWhereKeyArg);
			com_.CommandText = str_;
			com_.Parameters.Clear();
			
			for (j = 0, N = valCol_.Count; j < N; j++) {
                com_.Parameters.AddWithValue(StringTable.Get(1043521396) + keyCol_[j]?.ToString(), valCol_[j]);
			}
			for (j = 0, N = keyWhe_.Count; j < N; j++) {
                com_.Parameters.AddWithValue(StringTable.Get(1043521396) + keyWhe_[j]?.ToString() + j.ToString(), valWhe_[j]);
            }
		}
		
		/// <summary>
		/// Builds only the condition clause and formats the pattern with key_ and that clause;
		/// values bind by the same key-plus-index names as in insert().
		/// </summary>
		private void update() {
            string sql_ = StringTable.Get(1043521327);
			int i, N;
			int j;
			string strWhereKeyArg = string.Empty;
			
			for (i = 0, N = keyWhe_.Count; i < N; i++) {
				strWhereKeyArg = strWhereKeyArg + keyWhe_[i]?.ToString() + StringTable.Get(1043521293) + filWhe_[i]?.ToString() + StringTable.Get(1043521333) + keyWhe_[i]?.ToString() + i.ToString() + StringTable.Get(1043521293) + opeWhe_[i]?.ToString() + StringTable.Get(1043521293);
			}
			if (strWhereKeyArg.Trim().Equals(string.Empty)) {
				strWhereKeyArg = StringTable.Get(1043521340);
			}
			str_ = string.Format(sql_, key_, strWhereKeyArg);
			com_.CommandText = str_;
			com_.Parameters.Clear();
			
			for (j = 0, N = keyWhe_.Count; j < N; j++) {
                com_.Parameters.AddWithValue(StringTable.Get(1043521396) + keyWhe_[j]?.ToString() + j.ToString(), valWhe_[j]);
            }
		}
		
		/// <summary>
		/// Emits one statement per search key, concatenated into one command text. For each index
		/// it binds two index-suffixed parameters, one from the value list and one from the key
		/// list.
		/// </summary>
		private void delete() {
			string strTemp = string.Empty;
			int N = keyExc_.Count;
			for (int i = 0; i < N; i++) {
				strTemp = strTemp + StringTable.Get(1043519694) + key_ + StringTable.Get(1043519736) + fBOP_ + StringTable.Get(1043519716) + i.ToString() + StringTable.Get(1043519636) + fSOP_ + StringTable.Get(1043519622) + i.ToString() + StringTable.Get(1043519671);
			}
			str_ = strTemp;
			com_.CommandText = str_;
			com_.Parameters.Clear();
			N = keyExc_.Count;
			for (int j = 0; j < N; j++) {
                com_.Parameters.AddWithValue(StringTable.Get(1043519677) + j.ToString(), valExc_[j]);
				com_.Parameters.AddWithValue(StringTable.Get(1043519656) + j.ToString(), keyExc_[j]);
			}
		}
		/// <summary>
		/// Returns 1 if the query built from table and strFil yields any row, 0 if it yields none,
		/// and -1 when Fill fails. strFil is inserted into the text as given.
		/// </summary>
		public int CountRows(string table, string strFil) {
			string strQury = string.Format(StringTable.Get(1043519572), table, strFil);
            SetCommandText(strQury);
			int ret = -1;
			DataTable tbl = new DataTable();
			tbl.TableName = table;
			if (Fill(table, ref tbl) > 0) {
				return ret;
			} else {
				if (tbl.Rows.Count > 0) ret = 1; else ret = 0; 
			}
			return ret;
        }
		
		/// <summary>
		/// Like CountRows, but also binds strCount as one named parameter of the query.
		/// </summary>
		public int CountRowsWhere(string strTable, string strFil, object strCount) {
			string strQury = string.Format(StringTable.Get(1043519610), strTable, strFil);
            SetCommandText(strQury);
			AddParameter(StringTable.Get(1043519494), strCount); 

			int ret = -1;
			DataTable tbl = new DataTable();
			tbl.TableName = strTable;
			if (Fill(strTable, ref tbl) > 0) {
				return ret;
			} else {
				if (tbl.Rows.Count > 0) ret = 1; else ret = 0; 
			}
			return ret;
		}
    }
}
