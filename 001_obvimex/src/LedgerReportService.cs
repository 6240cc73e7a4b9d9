/*
 * Serves ledger-document requests: each public method decrypts an encrypted JSON string with
 * RemoteInvoker, reads a named parameters table from the resulting DataSet, and either runs read
 * queries through XData or builds a CommandBuilder batch of writes. The posting methods queue a
 * header insert or update, detail inserts, updates and deletes, journal lines through
 * AccountLookup and JournalEntryWriter, balance changes through BalanceAccumulator and pending
 * sales entries through SalesRepository into one builder, and send it all with a single Execute
 * call. The batch methods reverse stored balances and delete each listed document with its own
 * builder, collecting per-document failures into an error table. Replies are either encrypted JSON
 * behind a fixed prefix or status strings joined by TextConstants.ConcatWithSeparator. Two
 * instance fields keep the paging state left by the last GetPagedSummary call.
 */
using obvimex;
using System;
using System.Data;
using Pelvonor.Database;
using Newtonsoft.Json;
using obvimex.Utils;

//===================================================================================================
internal sealed class LedgerReportService
{
    //===============================================================================================
    Int64 _totalPages = 0;
    /// <summary>
    /// Zero-based page index taken from the last GetPagedSummary request, reset to 0 when it points
    /// past the last page, then used to compute the row offset. Like the total-pages field above
    /// it, it lives on the instance, so it keeps its value between calls on the same object.
    /// </summary>
    int _actualPage = 0;
    //===============================================================================================
    public LedgerReportService()
    {
    }
    //===============================================================================================
    public string GetPagedSummary(string cadenaJSON)
    {
        //------------------------------------------------------
        string errTxt = string.Empty;
        // Builds one page of a searchable list: decrypts the request, reads a search text and page
        // index, counts matching rows with one query, derives the page count, then loads a single
        // page with a second query built on the same filter. The reply holds a paging table
        // followed by the data table, encrypted and prefixed; any query failure returns the error
        // text joined to TextConstants.DefaultKey instead.
        string SQLCmdDatos = string.Empty;
        string SQLCmdConteo = string.Empty;
        string result = string.Empty;
        Int64 totalElementos = 0;
        Int64 totalPaginas = 0;
        //------------------------------------------------------
        DataTable DT_Resultado = null;
        // Collects the tables returned to the caller; the DataSet name is carried into the
        // serialized JSON.
        DataSet dataset = new DataSet("Json_Request");
        //
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        // Json.NET turns the decrypted text into a DataSet and one table is picked by name; if the
        // request lacks that table the indexer yields null and the Rows access in the loop below
        // throws.
        DataTable dtConsultaPaginacion = JsonConvert.DeserializeObject<DataSet>(jsonUt.DecryptText(cadenaJSON, true)).Tables[StringTable.Get(1043516561)];
        string busqueda = string.Empty;
        // Only the last row counts: with several rows the last one's values win, and with no rows
        // the search text stays empty while the page index keeps whatever value the field held
        // from a previous call.
        foreach (DataRow dr in dtConsultaPaginacion.Rows) {
            busqueda = ValueConverter.ToText(dr[StringTable.Get(1043517217)]);
            _actualPage = ValueConverter.ToInt(dr[StringTable.Get(1043515603)]);
        }
        // CREAR CONSULTAS
        string filtro = string.Empty;
        // The count command and the data command receive the same two filter fragments, so the
        // total used for paging and the rows of each page are drawn from the same set.
        SQLCmdDatos = StringTable.Get(1043480252);
        SQLCmdConteo = StringTable.Get(1043480499);
        filtro = StringTable.Get(1043478775);
        filtro += StringTable.Get(1043478577);
        SQLCmdDatos += filtro;
        SQLCmdConteo += filtro;
        // CONTEO DE ELEMENTOS
        XData xdConteo = new XData(DatabaseContext.Connection);
        // Cleared so the count query starts from no table; the same variable is reused for the
        // data query later.
        DT_Resultado = null;
        xdConteo.SQLCommand = SQLCmdConteo;
        // Seven parameters all carry the search text wrapped on both sides by the same StringTable
        // value; the identical seven are bound again on the data query, and the two lists must
        // stay in step with the shared filter.
        xdConteo.AddParameter(StringTable.Get(1043515707), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdConteo.AddParameter(StringTable.Get(1043512929), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdConteo.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdConteo.AddParameter(StringTable.Get(1043479007), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdConteo.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdConteo.AddParameter(StringTable.Get(1043478991), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdConteo.AddParameter(StringTable.Get(1043526078), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        // A return value above zero from ExecuteSQLQueryToDataTableErrTxt is treated as failure
        // here and throughout the class; the method stops before paging is computed and returns
        // the error text.
        if (xdConteo.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043516144), ref DT_Resultado, out errTxt, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
        }
        // An empty count result leaves the total at 0, which yields 0 pages below.
        if (DT_Resultado.Rows.Count > 0) {
            totalElementos = Convert.ToInt64(DT_Resultado.Rows[0][StringTable.Get(1043516129)]);
        }
        // DATOS PARA PAGINADO
        if (totalElementos % AppConfig.PageSize == 0) {
            // Ceiling division of the count by AppConfig.PageSize. With a page size of 20: 40 rows
            // give 40 % 20 = 0, so 2 pages; 45 rows give 45 % 20 = 5, so 45 / 20 + 1 = 3 pages; 0
            // rows give 0 pages. A page size of 0 makes the modulo throw DivideByZeroException.
            totalPaginas = totalElementos / AppConfig.PageSize;
        } else {
            totalPaginas = totalElementos / AppConfig.PageSize + 1;
        }
        // Kept on the instance as well as returned in the paging table.
        _totalPages = totalPaginas;
        // The index is zero-based, so it is in range only while index + 1 does not exceed the page
        // count. With 3 pages, index 2 stays (3 > 3 is false) and index 3 resets to 0 (4 > 3).
        // With 0 pages index 0 also resets to 0, leaving it unchanged.
        if (_actualPage + 1 > totalPaginas) {
            _actualPage = 0;
        }
        // Actualizar Array Paginado
        DataTable DT_Paginado = new DataTable(StringTable.Get(1043516561));
        // Added without a type, so this column holds strings; the other three are typed as counts
        // and the page index.
        DT_Paginado.Columns.Add(StringTable.Get(1043516141));
        DT_Paginado.Columns.Add(StringTable.Get(1043516056), typeof(Int64));
        DT_Paginado.Columns.Add(StringTable.Get(1043515603), typeof(int));
        DT_Paginado.Columns.Add(StringTable.Get(1043516041), typeof(Int64));
        DataRow DR_Paginado = DT_Paginado.NewRow();
        DR_Paginado[StringTable.Get(1043516141)] = busqueda;
        DR_Paginado[StringTable.Get(1043516056)] = totalElementos;
        // Writes the index after any reset, so a caller that asked for an out-of-range page sees 0
        // here.
        DR_Paginado[StringTable.Get(1043515603)] = _actualPage;
        DR_Paginado[StringTable.Get(1043516041)] = totalPaginas;
        DT_Paginado.Rows.Add(DR_Paginado);
        dataset.Tables.Add(DT_Paginado);
        // CARGAR PAGINA ACTUAL
        SQLCmdDatos += StringTable.Get(1043479039);
        // Page size and offset are joined into the command as text between StringTable fragments
        // rather than bound as parameters. The offset is page index × AppConfig.PageSize: index 2
        // with a size of 20 skips 40 rows.
        SQLCmdDatos = SQLCmdDatos + StringTable.Get(1043525962) + AppConfig.PageSize.ToString() + StringTable.Get(1043516075) + (_actualPage * AppConfig.PageSize).ToString() + StringTable.Get(1043521293);
        XData xdDatos = new XData(DatabaseContext.Connection);
        // Reset so the page query does not receive the count result through the ref argument.
        DT_Resultado = null;
        xdDatos.SQLCommand = SQLCmdDatos;
        xdDatos.AddParameter(StringTable.Get(1043515707), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdDatos.AddParameter(StringTable.Get(1043512929), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdDatos.AddParameter(StringTable.Get(1043481226), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdDatos.AddParameter(StringTable.Get(1043479007), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdDatos.AddParameter(StringTable.Get(1043529048), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdDatos.AddParameter(StringTable.Get(1043478991), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        xdDatos.AddParameter(StringTable.Get(1043526078), StringTable.Get(1043515688) + busqueda + StringTable.Get(1043515688));
        // Failing here returns the error string and drops the paging table already added to the
        // DataSet.
        if (xdDatos.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043515931), ref DT_Resultado, out errTxt, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
        }
        // Added after the paging table, so the reply always lists paging first and rows second.
        dataset.Tables.Add(DT_Resultado);
        // Indented JSON is encrypted with the same RemoteInvoker that decrypted the request.
        result = JsonConvert.SerializeObject(dataset, Formatting.Indented);
        string response = jsonUt.EncryptText(result, true);
        // The methods that return datasets all share this prefix; error replies go through
        // TextConstants instead and carry no prefix.
        return StringTable.Get(1043516894) + response;
    }
    //===============================================================================================
    public string GetLookupDataset(string cadenaJSON)
    {
        // Returns two tables for a single id: a header query and then a detail query, both bound
        // to the same parameter value, added to the reply in that order.
        string errTxt = string.Empty;
        string SQLCmd = string.Empty;
        string result = string.Empty;
        DataTable DT_Resultado = null;
        DataSet dataset = new DataSet("Json_Request");
        //
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        // Same parsing as the paged method: Json.NET on the decrypted text, then one table by
        // name; a missing table makes the loop below throw.
        DataTable dtParametros = JsonConvert.DeserializeObject<DataSet>(jsonUt.DecryptText(cadenaJSON, true)).Tables[StringTable.Get(1043516561)];
        string idValor = string.Empty;
        // The last row's id wins; with no rows the id stays empty and both queries run with an
        // empty value.
        foreach (DataRow dr in dtParametros.Rows) {
            idValor = ValueConverter.ToText(dr[StringTable.Get(1043516248)]);
        }
        // CABECERA
        SQLCmd = StringTable.Get(1043478921);
        XData xdCabecera = new XData(DatabaseContext.Connection);
        DT_Resultado = null;
        xdCabecera.SQLCommand = SQLCmd;
        // The id is bound as a parameter under the same key in both queries.
        xdCabecera.AddParameter(StringTable.Get(1043529131), idValor);
        // A header failure returns at once, so the detail query never runs and no partial DataSet
        // is returned.
        if (xdCabecera.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043479259), ref DT_Resultado, out errTxt, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
        }
        dataset.Tables.Add(DT_Resultado);
        // Cleared after handing the header table to the DataSet, so the detail query starts
        // without it.
        DT_Resultado = null;
        // DETALLE
        SQLCmd = StringTable.Get(1043479245);
        // The detail command is assembled from four fragments in this order; changing the order
        // changes the SQL text.
        SQLCmd += StringTable.Get(1043479110);
        SQLCmd += StringTable.Get(1043479512);
        SQLCmd += StringTable.Get(1043479432);
        XData xdDetalle = new XData(DatabaseContext.Connection);
        DT_Resultado = null;
        xdDetalle.SQLCommand = SQLCmd;
        xdDetalle.AddParameter(StringTable.Get(1043529131), idValor);
        // Failing here discards the header table already collected.
        if (xdDetalle.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043479360), ref DT_Resultado, out errTxt, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
        }
        dataset.Tables.Add(DT_Resultado);
        DT_Resultado = null;
        // Same serialize, encrypt and prefix sequence as the other read methods.
        result = JsonConvert.SerializeObject(dataset, Formatting.Indented);
        string response = jsonUt.EncryptText(result, true);
        return StringTable.Get(1043516894) + response;
    }
    //===============================================================================================
    public string GetSingleTableJson(string cadenaJSON)
    {
        // Runs one query with a single bound value and returns its table in the usual encrypted
        // reply.
        string errTxt = string.Empty;
        string SQLCmd = string.Empty;
        string result = string.Empty;
        DataSet dataset = new DataSet("Json_Request");
        //
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        DataTable dtParametros = JsonConvert.DeserializeObject<DataSet>(jsonUt.DecryptText(cadenaJSON, true)).Tables[StringTable.Get(1043516561)];
        string valor = string.Empty;
        // The last parameter row supplies the value; with no rows it stays empty.
        foreach (DataRow dr in dtParametros.Rows) {
            valor = ValueConverter.ToText(dr[StringTable.Get(1043527229)]);
        }
        // SQLCmd starts empty, so this append amounts to a plain assignment.
        SQLCmd += StringTable.Get(1043479418);
        XData xdConsulta = new XData(DatabaseContext.Connection);
        DataTable DT_Resultado = null;
        xdConsulta.SQLCommand = SQLCmd;
        // This parameter key is also one of the seven bound in the paged search.
        xdConsulta.AddParameter(StringTable.Get(1043512929), valor);
        // On failure nothing is added and the error string replaces the reply.
        if (xdConsulta.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043473508), ref DT_Resultado, out errTxt, true) > 0) {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
        }
        dataset.Tables.Add(DT_Resultado);
        DT_Resultado = null;
        result = JsonConvert.SerializeObject(dataset, Formatting.Indented);
        string response = jsonUt.EncryptText(result, true);
        return StringTable.Get(1043516894) + response;
    }
    //===============================================================================================
    public string PostLedgerEntries(string cadenaJSON)
    {
        //------------------------------------------------------
        string result = string.Empty;
        // Creates or changes a ledger document. After two script checks it parses the request,
        // reads an operation code, a header table and a detail table, and branches on
        // ValueConverter.AddMode or EditMode; any other code reaches the end and returns an empty
        // string. Each branch checks a permission, queues every write into one CommandBuilder,
        // runs it with one Execute call and writes an audit entry only when that succeeds. debe,
        // haber, cuenta and centroCosto are scratch values reused by every loop below.
        decimal debe = 0;
        decimal haber = 0;
        string cuenta = string.Empty;
        string centroCosto = string.Empty;
        string errTxt = string.Empty;
        // The same StringTable key serves as the script type and the numbering sequence key here,
        // as a linked-entry type in PostLinkedEntries and as the fixed cost-center value in the
        // batch methods.
        string tipoScript = StringTable.Get(1043473435);
        //------------------------------------------------------
        ProcedureInvoker invocador = new ProcedureInvoker(DatabaseContext.Connection);
        // TryExecuteScript and then TryRunScript run with identical arguments; a failure in either
        // returns its text behind a fixed prefix before the request is even decrypted.
        if (!invocador.TryExecuteScript(StringTable.Get(1043479259), StringTable.Get(1043516248), StringTable.Get(1043527441), tipoScript, out errTxt)) {
            result = StringTable.Get(1043521496) + errTxt;
            return result;
        }
        if (!invocador.TryRunScript(StringTable.Get(1043479259), StringTable.Get(1043516248), StringTable.Get(1043527441), tipoScript, out errTxt)) {
            result = StringTable.Get(1043521496) + errTxt;
            return result;
        }
        // Shared by both branches: numeracion is used only when a new document asks for a
        // generated number, while diario and ventas collect journal and sales entries into the
        // builder.
        SequenceNumbering numeracion = new SequenceNumbering(tipoScript);
        JournalEntryWriter diario = new JournalEntryWriter();
        SalesRepository ventas = new SalesRepository();
        // OBTENER PARAMETROS DE JSON
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        // Unlike the read methods, the request goes through ZALVATECJsonDataset rather than
        // straight through Json.NET.
        ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset(jsonUt.DecryptText(cadenaJSON, true));
        DataSet dsReceived = jsonDataset.ToDataset();
        DataTable dtParametros = dsReceived.Tables[StringTable.Get(1043516561)];
        // Starts at -1 so that a parameters table with no rows leaves an operation code that
        // neither branch is written for; otherwise the last row's code wins.
        int operacion = -1;
        foreach (DataRow dr in dtParametros.Rows) {
            operacion = ValueConverter.ToInt(dr[StringTable.Get(1043527120)]);
        }
        // Either table missing from the request gives null and the Rows check below throws.
        DataTable dtCabecera = dsReceived.Tables[StringTable.Get(1043479259)];
        DataTable dtDetalle = dsReceived.Tables[StringTable.Get(1043479360)];
        // An empty header or an empty detail table is rejected with a fixed message before any
        // permission check or write.
        if (dtCabecera.Rows.Count == 0) {
            result = StringTable.Get(1043526532);
            return result;
        }
        if (dtDetalle.Rows.Count == 0) {
            result = StringTable.Get(1043527105);
            return result;
        }
        // One AccountLookup, bound to the connection and the system user name, serves every
        // journal call in the chosen branch.
        AccessChecker acceso = new AccessChecker();
        string errAcceso = string.Empty;
        AccountLookup cuentas = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        new JsonQueryService(DatabaseContext.Connection);
        // Each Accumulate call queues a balance change into the builder passed by ref; reversals
        // pass negated amounts.
        BalanceAccumulator saldos = new BalanceAccumulator();
        if (operacion == ValueConverter.AddMode) {
            // ---------------------------------
            // NUEVO DOCUMENTO
            if (!acceso.HasAccess(StringTable.Get(1043478525), AccessChecker.PostingMode.Create, out errAcceso)) {
                // Without create permission the access error is returned behind the same prefix
                // used for script failures.
                result = StringTable.Get(1043521496) + errAcceso;
                return result;
            }
            // Only the first header row is used; any further rows are ignored.
            DataRow cabecera = dtCabecera.Rows[0];
            string idDocumento = ValueConverter.ToText(cabecera[StringTable.Get(1043516248)]);
            // When the trimmed id equals a StringTable placeholder a number is generated by
            // SequenceNumbering; otherwise the client's id is kept exactly as sent, untrimmed.
            if (idDocumento.Trim().Equals(StringTable.Get(1043527165))) {
                idDocumento = numeracion.BuildNumber();
            }
            XData xdExiste = new XData(DatabaseContext.Connection);
            // FoundOnTable returning 1 means the id is already present in the checked table, so
            // creation is refused with the id placed between two fixed texts; any other return
            // value lets creation continue.
            if (xdExiste.FoundOnTable(StringTable.Get(1043473410), StringTable.Get(1043516248), idDocumento) == 1) {
                result = StringTable.Get(1043489641) + idDocumento + StringTable.Get(1043489542);
                return result;
            }
            DateTime fecha = ValueConverter.ToDateTime(cabecera[StringTable.Get(1043514035)]);
            string entidad = ValueConverter.ToText(cabecera[StringTable.Get(1043529480)]);
            string descripcion = ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]);
            // The main account comes from a creation-specific key; the edit branch asks GetAccount
            // for a different key.
            string cuentaPrincipal = cuentas.GetAccount(StringTable.Get(1043473466));
            string cuentaPendiente = cuentas.GetAccount(StringTable.Get(1043473449));
            string formaPago = ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]);
            string codigoPago = ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]);
            decimal montoPago = ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]);
            string centroCostoCab = ValueConverter.ToText(cabecera[StringTable.Get(1043521749)]);
            string maquina = ValueConverter.ToText(cabecera[StringTable.Get(1043527082)]);
            string centro = ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]);
            // Only for one payment form is the balance checked, and the && stops
            // HasSufficientBalance from being called for any other form. The full payment amount
            // must be covered for that payment code and entity.
            if (formaPago.Equals(StringTable.Get(1043473889)) && !ventas.HasSufficientBalance(codigoPago, montoPago, entidad)) {
                result = StringTable.Get(1043473811) + codigoPago + StringTable.Get(1043473800);
                return result;
            }
            // All writes from here on go into this single builder and are sent together by the
            // Execute call at the end of the branch.
            CommandBuilder cmd = new CommandBuilder();
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043479259));
            cmd.AddField(StringTable.Get(1043514066), idDocumento);
            cmd.AddField(StringTable.Get(1043529535), entidad);
            cmd.AddField(StringTable.Get(1043529518), fecha);
            // This field is filled from the same header column as centro, not from the column read
            // into centroCostoCab.
            cmd.AddField(StringTable.Get(1043521749), ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]));
            cmd.AddField(StringTable.Get(1043521587), ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]));
            cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(cabecera[StringTable.Get(1043513930)]));
            cmd.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043513885)]));
            cmd.AddField(StringTable.Get(1043473783), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]));
            cmd.AddField(StringTable.Get(1043473766), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]));
            cmd.AddField(StringTable.Get(1043521790), ValueConverter.ToText(cabecera[StringTable.Get(1043527881)]));
            // Stamped with the local clock when the batch is built, not when it executes.
            cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
            cmd.AddField(StringTable.Get(1043473678), ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]));
            cmd.AddField(StringTable.Get(1043473726), cuentaPrincipal);
            // The stored value is the payment form passed through NameMapper.MapCodeA.
            cmd.AddField(StringTable.Get(1043473704), NameMapper.MapCodeA(ValueConverter.ToText(cabecera[StringTable.Get(1043473858)])));
            cmd.AddField(StringTable.Get(1043476650), ValueConverter.ToText(cabecera[StringTable.Get(1043476987)]));
            // The flag is written false only when the payment form equals this one value and true
            // for every other form, empty included; the edit branch reads the same header flag
            // back before linked entries are posted.
            if (ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517271))) {
                cmd.AddField(StringTable.Get(1043474136), false);
            } else {
                cmd.AddField(StringTable.Get(1043474136), true);
            }
            cmd.AddField(StringTable.Get(1043521743), ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]));
            cmd.EndBatch();
            // diario is loaded with the header data once, before any line, so every journal line
            // added by AddAccountEntry in this branch shares it.
            diario.SetFields(idDocumento, fecha, entidad, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), descripcion);
            // ---------------------------------
            // DETALLE
            int linea = 0;
            int lineaDiario = 0;
            foreach (DataRow detalle in dtDetalle.Rows) {
                linea++;
                debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
                centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
                string idDetalle = string.Concat(new string[] { idDocumento, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), linea.ToString() });
                // A row is kept only if at least one amount is positive; a row with both amounts
                // zero or below gets no insert, journal line or balance change.
                if (debe > 0 || haber > 0) {
                    cmd.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043479360));
                    cmd.AddField(StringTable.Get(1043514087), idDetalle);
                    cmd.AddField(StringTable.Get(1043514066), idDocumento);
                    cmd.AddField(StringTable.Get(1043474157), cuenta);
                    cmd.AddField(StringTable.Get(1043521749), centroCosto);
                    cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detalle[StringTable.Get(1043513930)]));
                    cmd.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474076)]));
                    cmd.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474062)]));
                    cmd.AddField(StringTable.Get(1043474175), haber);
                    cmd.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474110)]));
                    cmd.AddField(StringTable.Get(1043474121), debe);
                    cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
                    cmd.EndBatch();
                    // The account passed to the journal is a separate column from cuenta, which
                    // drives the detail row and the balance.
                    string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                    // haber comes before debe in this call as in Accumulate; cmd, lineaDiario and
                    // diario go by ref and are shared with every other journal call in this
                    // branch, the closing header entry included.
                    cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                    // Positive amounts here; the edit branch and ReverseDetailBalances pass
                    // negated values for the same account and cost center to undo them.
                    saldos.Accumulate(cuenta, centroCosto, haber, debe, ref cmd);
                }
            }
            // Closing entry for the header, using the overload that also takes cuentaPrincipal,
            // with two header amounts in the amount slots.
            cuentas.AddAccountEntry(ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]), cuentaPrincipal, ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]), StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
            // For the checked payment form with a non-zero amount, a pending entry is queued under
            // the pending account and the final document id, which may be the generated one.
            if (formaPago.Equals(StringTable.Get(1043473889)) && montoPago != 0) {
                ventas.QueueAddEntry(idDocumento, cuentaPendiente, fecha, centro, montoPago, codigoPago, entidad, StringTable.Get(1043473993), ref cmd);
            }
            // EJECUTAR
            string errEjecucion = string.Empty;
            // Execute returns 0 on success; any other value returns the error text joined to
            // TextConstants.TertiaryKey and skips the audit entry.
            int resultado = cmd.Execute(out errEjecucion);
            cmd = null;
            if (resultado == 0) {
                // The audit entry is written only after a successful Execute and uses
                // SortOrder.Created. The success reply carries an empty payload, so a generated
                // number is not reported back here.
                AuditLogger bitacora = new AuditLogger();
                bitacora.WriteStatusEntry(AuditLogger.StatusCode.Accounting, centroCostoCab, StringTable.Get(1043474038), string.Empty, idDocumento, AuditLogger.SortOrder.Created, AccessChecker.CurrentUser, string.Empty, maquina, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errEjecucion);
            }
        } else if (operacion == ValueConverter.EditMode) {
            // ---------------------------------
            // MODIFICAR DOCUMENTO
            if (!acceso.HasAccess(StringTable.Get(1043478525), AccessChecker.PostingMode.Edit, out errAcceso)) {
                // Without edit permission the access error is returned before the header is read.
                result = StringTable.Get(1043521496) + errAcceso;
                return result;
            }
            // idDocumento is the id to store and idOriginal the id currently stored; the header
            // update below matches on idOriginal, so the document id can be changed by an edit.
            DataRow cabecera = dtCabecera.Rows[0];
            string idDocumento = ValueConverter.ToText(cabecera[StringTable.Get(1043516248)]);
            string idOriginal = ValueConverter.ToText(cabecera[StringTable.Get(1043526991)]);
            DateTime fecha = ValueConverter.ToDateTime(cabecera[StringTable.Get(1043514035)]);
            string entidad = ValueConverter.ToText(cabecera[StringTable.Get(1043529480)]);
            string descripcion = ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]);
            // The edit branch takes its main account from a different GetAccount key than
            // creation.
            string cuentaPrincipal = cuentas.GetAccount(StringTable.Get(1043473943));
            string cuentaPendiente = cuentas.GetAccount(StringTable.Get(1043473449));
            string formaPago = ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]);
            string codigoPago = ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]);
            decimal montoPago = ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]);
            // The previous payment amount comes from the client, and only the increase is checked.
            // Previous 100, new 150: 50 must be available. New 80: no check is made.
            decimal montoAnterior = ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473926)]);
            string centroCostoCab = ValueConverter.ToText(cabecera[StringTable.Get(1043521749)]);
            string maquina = ValueConverter.ToText(cabecera[StringTable.Get(1043527082)]);
            string centro = ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]);
            if (formaPago.Equals(StringTable.Get(1043473889)) && montoPago > montoAnterior && !ventas.HasSufficientBalance(codigoPago, montoPago - montoAnterior, entidad)) {
                result = StringTable.Get(1043473811) + codigoPago + StringTable.Get(1043473800);
                return result;
            }
            CommandBuilder cmd = new CommandBuilder();
            // Update instead of insert; the field list matches creation except the field written
            // from the header's last-changed-by column.
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043479259));
            cmd.AddField(StringTable.Get(1043514066), idDocumento);
            cmd.AddField(StringTable.Get(1043529535), entidad);
            cmd.AddField(StringTable.Get(1043529518), fecha);
            cmd.AddField(StringTable.Get(1043521749), ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]));
            cmd.AddField(StringTable.Get(1043521587), ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]));
            cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(cabecera[StringTable.Get(1043513930)]));
            cmd.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043513885)]));
            cmd.AddField(StringTable.Get(1043473783), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]));
            cmd.AddField(StringTable.Get(1043473766), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]));
            cmd.AddField(StringTable.Get(1043521886), ValueConverter.ToText(cabecera[StringTable.Get(1043527881)]));
            cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
            cmd.AddField(StringTable.Get(1043473678), ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]));
            cmd.AddField(StringTable.Get(1043473726), cuentaPrincipal);
            cmd.AddField(StringTable.Get(1043473704), NameMapper.MapCodeA(ValueConverter.ToText(cabecera[StringTable.Get(1043473858)])));
            cmd.AddField(StringTable.Get(1043476650), ValueConverter.ToText(cabecera[StringTable.Get(1043476987)]));
            if (ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517271))) {
                cmd.AddField(StringTable.Get(1043474136), false);
            } else {
                cmd.AddField(StringTable.Get(1043474136), true);
            }
            cmd.AddField(StringTable.Get(1043521743), ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]));
            // The condition selects the stored header by idOriginal, with the comparison operator
            // taken from StringTable.
            cmd.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), idOriginal, string.Empty);
            cmd.EndBatch();
            // DETALLE ANTERIOR
            XData xdDetalleAnterior = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043473977) };
            xdDetalleAnterior.AddParameter(StringTable.Get(1043515707), idOriginal);
            DataTable dtDetalleAnterior = null;
            // A failure returns before Execute, so the header update already queued is dropped
            // with the builder.
            if (xdDetalleAnterior.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref dtDetalleAnterior, out errTxt, true) > 0) {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
            }
            // Every stored row whose detail id no longer appears in the incoming table is deleted
            // and its balance reversed. Stored haber 30 and debe 0 on an account become Accumulate
            // with -30 and 0.
            if (dtDetalleAnterior != null) {
                foreach (DataRow anterior in dtDetalleAnterior.Rows) {
                    string idDetalle = ValueConverter.ToText(anterior[StringTable.Get(1043514087)]);
                    if (ValueConverter.IndexOfRow(dtDetalle, StringTable.Get(1043514087), idDetalle) == -1) {
                        debe = ValueConverter.ToDecimal(anterior[StringTable.Get(1043474121)]);
                        haber = ValueConverter.ToDecimal(anterior[StringTable.Get(1043474175)]);
                        cuenta = ValueConverter.ToText(anterior[StringTable.Get(1043474157)]);
                        centroCosto = ValueConverter.ToText(anterior[StringTable.Get(1043521749)]);
                        cmd.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043479360));
                        cmd.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), idDetalle, string.Empty);
                        cmd.EndBatch();
                        saldos.Accumulate(cuenta, centroCosto, haber * decimal.MinusOne, debe * decimal.MinusOne, ref cmd);
                    }
                }
            }
            // diario is filled after the deletions are queued; the record written for idOriginal
            // and the entity goes into the builder ahead of any new journal line.
            diario.SetFields(idDocumento, fecha, entidad, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), descripcion);
            diario.WriteTwoFieldRecord(idOriginal, entidad, ref cmd);
            // ---------------------------------
            // DETALLE
            int linea = 1;
            int lineaDiario = 0;
            foreach (DataRow detalle in dtDetalle.Rows) {
                string idDetalle = ValueConverter.ToText(detalle[StringTable.Get(1043514087)]);
                // The row-state column decides the path: one StringTable value marks a modified
                // line, another a new line, and anything else counts as unchanged.
                if (ValueConverter.ToText(detalle[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260))) {
                    // linea modificada
                    cmd.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043479360));
                    cmd.AddField(StringTable.Get(1043514087), idDetalle);
                    cmd.AddField(StringTable.Get(1043514066), idDocumento);
                    cmd.AddField(StringTable.Get(1043474157), ValueConverter.ToText(detalle[StringTable.Get(1043474157)]));
                    cmd.AddField(StringTable.Get(1043521749), ValueConverter.ToText(detalle[StringTable.Get(1043521749)]));
                    cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detalle[StringTable.Get(1043513930)]));
                    cmd.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474076)]));
                    cmd.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474062)]));
                    cmd.AddField(StringTable.Get(1043474175), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]));
                    cmd.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474110)]));
                    cmd.AddField(StringTable.Get(1043474121), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]));
                    cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
                    cmd.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), idDetalle, string.Empty);
                    cmd.EndBatch();
                    // The stored version is reversed on its own account and cost center, then the
                    // new amounts are applied to the incoming ones, so a line moved between
                    // accounts updates both. Old 50 on X and new 70 on Y: X gets -50, Y gets +70.
                    DataRow filaAnterior = ValueConverter.FindRow(dtDetalleAnterior, StringTable.Get(1043514087), idDetalle);
                    debe = ValueConverter.ToDecimal(filaAnterior[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(filaAnterior[StringTable.Get(1043474175)]);
                    cuenta = ValueConverter.ToText(filaAnterior[StringTable.Get(1043474157)]);
                    centroCosto = ValueConverter.ToText(filaAnterior[StringTable.Get(1043521749)]);
                    saldos.Accumulate(cuenta, centroCosto, haber * decimal.MinusOne, debe * decimal.MinusOne, ref cmd);
                    debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                    saldos.Accumulate(ValueConverter.ToText(detalle[StringTable.Get(1043474157)]), ValueConverter.ToText(detalle[StringTable.Get(1043521749)]), haber, debe, ref cmd);
                    string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                    // Journal line built from the incoming amounts after the balance updates.
                    cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                } else if (ValueConverter.ToText(detalle[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240))) {
                    // linea nueva
                    debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                    cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
                    centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
                    string idNuevo = string.Concat(new string[] { idDocumento, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), linea.ToString() });
                    if (debe > 0 || haber > 0) {
                        cmd.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043479360));
                        cmd.AddField(StringTable.Get(1043514087), idNuevo);
                        cmd.AddField(StringTable.Get(1043514066), idDocumento);
                        cmd.AddField(StringTable.Get(1043474157), cuenta);
                        cmd.AddField(StringTable.Get(1043521749), centroCosto);
                        cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detalle[StringTable.Get(1043513930)]));
                        cmd.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474076)]));
                        cmd.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474062)]));
                        cmd.AddField(StringTable.Get(1043474175), haber);
                        cmd.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474110)]));
                        cmd.AddField(StringTable.Get(1043474121), debe);
                        cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
                        cmd.EndBatch();
                        string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                        cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                        saldos.Accumulate(cuenta, centroCosto, haber, debe, ref cmd);
                    }
                } else {
                    // linea sin cambios
                    debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                    cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
                    centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
                    string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                    cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                }
                // Runs for every row, so positions count unchanged and skipped lines too.
                linea++;
            }
            // Same closing header entry as in creation, after all line entries.
            cuentas.AddAccountEntry(ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]), cuentaPrincipal, ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]), StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
            // Linked entries are added only for the payment form that creation marks with a false
            // flag, and only when the incoming header flag is true.
            if (ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517271))) {
                if (ValueConverter.ToBoolean(cabecera[StringTable.Get(1043474136)]).Equals(true)) {
                    PostLinkedEntries(fecha, idOriginal, ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]), ref cmd, ref diario);
                }
            }
            // Pending entries for idOriginal are always queued for removal, then re-added under
            // idDocumento when the payment form and amount call for one, so they follow an id
            // change.
            ventas.QueueRemoveEntries(idOriginal, centro, ref cmd);
            if (formaPago.Equals(StringTable.Get(1043473889)) && montoPago != 0) {
                ventas.QueueAddEntry(idDocumento, cuentaPendiente, fecha, centro, montoPago, codigoPago, entidad, StringTable.Get(1043473993), ref cmd);
            }
            // EJECUTAR
            string errEjecucion = string.Empty;
            int resultado = cmd.Execute(out errEjecucion);
            cmd = null;
            // Success logs SortOrder.Modified with the new id and returns an empty payload;
            // failure returns the execution error.
            if (resultado == 0) {
                AuditLogger bitacora = new AuditLogger();
                bitacora.WriteStatusEntry(AuditLogger.StatusCode.Accounting, centroCostoCab, StringTable.Get(1043474403), string.Empty, idDocumento, AuditLogger.SortOrder.Modified, AccessChecker.CurrentUser, string.Empty, maquina, AppConfig.SystemUserName, DateTime.Now);
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, string.Empty);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errEjecucion);
            }
        }
        return result;
    }
    //===============================================================================================
    public string PostAdjustedLedgerEntries(string cadenaJSON)
    {
        //------------------------------------------------------
        string result = string.Empty;
        // Works like PostLedgerEntries with these differences: a second payment form is treated
        // like the first in balance checks, pending entries and the flag; on creation the server
        // date can replace the client date; on success the document id is returned in the payload;
        // and the edit header takes one field from a different column.
        decimal debe = 0;
        decimal haber = 0;
        string cuenta = string.Empty;
        string centroCosto = string.Empty;
        string errTxt = string.Empty;
        // Same script type key, checks and parsing sequence as the other posting method.
        string tipoScript = StringTable.Get(1043473435);
        //------------------------------------------------------
        ProcedureInvoker invocador = new ProcedureInvoker(DatabaseContext.Connection);
        // Both script checks must pass, in this order, before the request is read.
        if (!invocador.TryExecuteScript(StringTable.Get(1043479259), StringTable.Get(1043516248), StringTable.Get(1043527441), tipoScript, out errTxt)) {
            result = StringTable.Get(1043521496) + errTxt;
            return result;
        }
        if (!invocador.TryRunScript(StringTable.Get(1043479259), StringTable.Get(1043516248), StringTable.Get(1043527441), tipoScript, out errTxt)) {
            result = StringTable.Get(1043521496) + errTxt;
            return result;
        }
        SequenceNumbering numeracion = new SequenceNumbering(tipoScript);
        JournalEntryWriter diario = new JournalEntryWriter();
        SalesRepository ventas = new SalesRepository();
        // OBTENER PARAMETROS DE JSON
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        ZALVATECJsonDataset jsonDataset = new ZALVATECJsonDataset(jsonUt.DecryptText(cadenaJSON, true));
        DataSet dsReceived = jsonDataset.ToDataset();
        DataTable dtParametros = dsReceived.Tables[StringTable.Get(1043516561)];
        // Keeps -1 when no parameter rows arrive; the last row wins otherwise.
        int operacion = -1;
        foreach (DataRow dr in dtParametros.Rows) {
            operacion = ValueConverter.ToInt(dr[StringTable.Get(1043527120)]);
        }
        DataTable dtCabecera = dsReceived.Tables[StringTable.Get(1043479259)];
        DataTable dtDetalle = dsReceived.Tables[StringTable.Get(1043479360)];
        // Empty header or detail tables are refused before any permission check.
        if (dtCabecera.Rows.Count == 0) {
            result = StringTable.Get(1043526532);
            return result;
        }
        if (dtDetalle.Rows.Count == 0) {
            result = StringTable.Get(1043527105);
            return result;
        }
        AccessChecker acceso = new AccessChecker();
        string errAcceso = string.Empty;
        AccountLookup cuentas = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        new JsonQueryService(DatabaseContext.Connection);
        BalanceAccumulator saldos = new BalanceAccumulator();
        if (operacion == ValueConverter.AddMode) {
            // ---------------------------------
            // NUEVO DOCUMENTO
            if (!acceso.HasAccess(StringTable.Get(1043478525), AccessChecker.PostingMode.Create, out errAcceso)) {
                result = StringTable.Get(1043521496) + errAcceso;
                return result;
            }
            // Only the first header row is read.
            DataRow cabecera = dtCabecera.Rows[0];
            string idDocumento = ValueConverter.ToText(cabecera[StringTable.Get(1043516248)]);
            // The placeholder comparison trims; a kept id is stored as sent.
            if (idDocumento.Trim().Equals(StringTable.Get(1043527165))) {
                idDocumento = numeracion.BuildNumber();
            }
            XData xdExiste = new XData(DatabaseContext.Connection);
            // An existing id stops creation before any write is queued.
            if (xdExiste.FoundOnTable(StringTable.Get(1043473410), StringTable.Get(1043516248), idDocumento) == 1) {
                result = StringTable.Get(1043489641) + idDocumento + StringTable.Get(1043489542);
                return result;
            }
            DateTime fecha = ValueConverter.ToDateTime(cabecera[StringTable.Get(1043514035)]);
            // HasAccess with PostingMode.ServerDate acts as a switch: when granted, the date comes
            // from ventas.ReadServerDate; when denied, the client date stays and the error text
            // written to errAcceso is not used.
            if (acceso.HasAccess(StringTable.Get(1043478525), AccessChecker.PostingMode.ServerDate, out errAcceso)) {
                fecha = ventas.ReadServerDate();
            }
            string entidad = ValueConverter.ToText(cabecera[StringTable.Get(1043529480)]);
            string descripcion = ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]);
            string cuentaPrincipal = cuentas.GetAccount(StringTable.Get(1043473466));
            string cuentaPendiente = cuentas.GetAccount(StringTable.Get(1043473449));
            string formaPago = ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]);
            string codigoPago = ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]);
            decimal montoPago = ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]);
            string centroCostoCab = ValueConverter.ToText(cabecera[StringTable.Get(1043521749)]);
            string maquina = ValueConverter.ToText(cabecera[StringTable.Get(1043527082)]);
            string centro = ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]);
            // Either of the two payment forms requires the full amount to be available; other
            // forms skip the check.
            if (formaPago.Equals(StringTable.Get(1043473889)) || formaPago.Equals(StringTable.Get(1043474334))) {
                if (!ventas.HasSufficientBalance(codigoPago, montoPago, entidad)) {
                    result = StringTable.Get(1043473811) + codigoPago + StringTable.Get(1043473800);
                    return result;
                }
            }
            CommandBuilder cmd = new CommandBuilder();
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043479259));
            cmd.AddField(StringTable.Get(1043514066), idDocumento);
            cmd.AddField(StringTable.Get(1043529535), entidad);
            cmd.AddField(StringTable.Get(1043529518), fecha);
            cmd.AddField(StringTable.Get(1043521749), ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]));
            cmd.AddField(StringTable.Get(1043521587), ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]));
            cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(cabecera[StringTable.Get(1043513930)]));
            cmd.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043513885)]));
            cmd.AddField(StringTable.Get(1043473783), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]));
            cmd.AddField(StringTable.Get(1043473766), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]));
            cmd.AddField(StringTable.Get(1043521790), ValueConverter.ToText(cabecera[StringTable.Get(1043527881)]));
            cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
            cmd.AddField(StringTable.Get(1043473678), ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]));
            cmd.AddField(StringTable.Get(1043473726), cuentaPrincipal);
            cmd.AddField(StringTable.Get(1043473704), NameMapper.MapCodeA(ValueConverter.ToText(cabecera[StringTable.Get(1043473858)])));
            cmd.AddField(StringTable.Get(1043476650), ValueConverter.ToText(cabecera[StringTable.Get(1043476987)]));
            // The flag is false for either form and true for all others.
            if (ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517271)) || ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517250))) {
                cmd.AddField(StringTable.Get(1043474136), false);
            } else {
                cmd.AddField(StringTable.Get(1043474136), true);
            }
            cmd.AddField(StringTable.Get(1043521743), ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]));
            cmd.EndBatch();
            // Journal header data uses the possibly replaced date.
            diario.SetFields(idDocumento, fecha, entidad, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), descripcion);
            // ---------------------------------
            // DETALLE
            int linea = 0;
            int lineaDiario = 0;
            // Rows are handled as in the other creation branch: position counted for every row,
            // writes only for rows with a positive amount.
            foreach (DataRow detalle in dtDetalle.Rows) {
                linea++;
                debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
                centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
                // Same id layout: document id, user, ticks and position joined by a separator.
                string idDetalle = string.Concat(new string[] { idDocumento, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), linea.ToString() });
                if (debe > 0 || haber > 0) {
                    cmd.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043479360));
                    cmd.AddField(StringTable.Get(1043514087), idDetalle);
                    cmd.AddField(StringTable.Get(1043514066), idDocumento);
                    cmd.AddField(StringTable.Get(1043474157), cuenta);
                    cmd.AddField(StringTable.Get(1043521749), centroCosto);
                    cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detalle[StringTable.Get(1043513930)]));
                    cmd.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474076)]));
                    cmd.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474062)]));
                    cmd.AddField(StringTable.Get(1043474175), haber);
                    cmd.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474110)]));
                    cmd.AddField(StringTable.Get(1043474121), debe);
                    cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
                    cmd.EndBatch();
                    string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                    // Journal line per kept row with the shared counter and builder.
                    cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                    saldos.Accumulate(cuenta, centroCosto, haber, debe, ref cmd);
                }
            }
            // Header closing entry after all lines.
            cuentas.AddAccountEntry(ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]), cuentaPrincipal, ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]), StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
            // Pending entry for either form when the amount is non-zero.
            if (formaPago.Equals(StringTable.Get(1043473889)) || formaPago.Equals(StringTable.Get(1043474334))) {
                if (montoPago != 0) {
                    ventas.QueueAddEntry(idDocumento, cuentaPendiente, fecha, centro, montoPago, codigoPago, entidad, StringTable.Get(1043473993), ref cmd);
                }
            }
            // EJECUTAR
            string errEjecucion = string.Empty;
            // A single Execute sends every queued write for the document.
            int resultado = cmd.Execute(out errEjecucion);
            cmd = null;
            if (resultado == 0) {
                AuditLogger bitacora = new AuditLogger();
                bitacora.WriteStatusEntry(AuditLogger.StatusCode.Accounting, centroCostoCab, StringTable.Get(1043474038), string.Empty, idDocumento, AuditLogger.SortOrder.Created, AccessChecker.CurrentUser, string.Empty, maquina, AppConfig.SystemUserName, DateTime.Now);
                // The document id, possibly a generated number, is returned so the caller learns
                // it.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, idDocumento);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errEjecucion);
            }
        } else if (operacion == ValueConverter.EditMode) {
            // ---------------------------------
            // MODIFICAR DOCUMENTO
            if (!acceso.HasAccess(StringTable.Get(1043478525), AccessChecker.PostingMode.Edit, out errAcceso)) {
                // Edit permission is checked before anything is read.
                result = StringTable.Get(1043521496) + errAcceso;
                return result;
            }
            DataRow cabecera = dtCabecera.Rows[0];
            string idDocumento = ValueConverter.ToText(cabecera[StringTable.Get(1043516248)]);
            string idOriginal = ValueConverter.ToText(cabecera[StringTable.Get(1043526991)]);
            DateTime fecha = ValueConverter.ToDateTime(cabecera[StringTable.Get(1043514035)]);
            string entidad = ValueConverter.ToText(cabecera[StringTable.Get(1043529480)]);
            string descripcion = ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]);
            // Edit uses the edit-specific main account key.
            string cuentaPrincipal = cuentas.GetAccount(StringTable.Get(1043473943));
            string cuentaPendiente = cuentas.GetAccount(StringTable.Get(1043473449));
            string formaPago = ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]);
            string codigoPago = ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]);
            decimal montoPago = ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]);
            decimal montoAnterior = ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473926)]);
            string centroCostoCab = ValueConverter.ToText(cabecera[StringTable.Get(1043521749)]);
            string maquina = ValueConverter.ToText(cabecera[StringTable.Get(1043527082)]);
            string centro = ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]);
            // Only an increase over the previous amount is checked, for either form. Previous 200,
            // new 260: 60 must be available.
            if (formaPago.Equals(StringTable.Get(1043473889)) || formaPago.Equals(StringTable.Get(1043474334))) {
                if (montoPago > montoAnterior && !ventas.HasSufficientBalance(codigoPago, montoPago - montoAnterior, entidad)) {
                    result = StringTable.Get(1043473811) + codigoPago + StringTable.Get(1043473800);
                    return result;
                }
            }
            CommandBuilder cmd = new CommandBuilder();
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043479259));
            cmd.AddField(StringTable.Get(1043514066), idDocumento);
            cmd.AddField(StringTable.Get(1043529535), entidad);
            cmd.AddField(StringTable.Get(1043529518), fecha);
            cmd.AddField(StringTable.Get(1043521749), ValueConverter.ToText(cabecera[StringTable.Get(1043527441)]));
            cmd.AddField(StringTable.Get(1043521587), ValueConverter.ToText(cabecera[StringTable.Get(1043521571)]));
            cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(cabecera[StringTable.Get(1043513930)]));
            cmd.AddField(StringTable.Get(1043521730), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043513885)]));
            cmd.AddField(StringTable.Get(1043473783), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]));
            cmd.AddField(StringTable.Get(1043473766), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]));
            // This field takes its value from a different header column than the same field in the
            // other posting method's edit branch.
            cmd.AddField(StringTable.Get(1043521886), ValueConverter.ToText(cabecera[StringTable.Get(1043527689)]));
            cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
            cmd.AddField(StringTable.Get(1043473678), ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]));
            cmd.AddField(StringTable.Get(1043473726), cuentaPrincipal);
            cmd.AddField(StringTable.Get(1043473704), NameMapper.MapCodeA(ValueConverter.ToText(cabecera[StringTable.Get(1043473858)])));
            cmd.AddField(StringTable.Get(1043476650), ValueConverter.ToText(cabecera[StringTable.Get(1043476987)]));
            if (ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517271)) || ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517250))) {
                cmd.AddField(StringTable.Get(1043474136), false);
            } else {
                cmd.AddField(StringTable.Get(1043474136), true);
            }
            cmd.AddField(StringTable.Get(1043521743), ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]));
            // Matches the stored header by its original id.
            cmd.AddCondition(StringTable.Get(1043514066), StringTable.Get(1043515119), idOriginal, string.Empty);
            cmd.EndBatch();
            // DETALLE ANTERIOR
            XData xdDetalleAnterior = new XData(DatabaseContext.Connection) { SQLCommand = StringTable.Get(1043473977) };
            xdDetalleAnterior.AddParameter(StringTable.Get(1043515707), idOriginal);
            DataTable dtDetalleAnterior = null;
            // A failure here returns before anything executes.
            if (xdDetalleAnterior.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043527350), ref dtDetalleAnterior, out errTxt, true) > 0) {
                return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, errTxt);
            }
            // Stored lines missing from the incoming table are deleted and their balances
            // reversed.
            if (dtDetalleAnterior != null) {
                foreach (DataRow anterior in dtDetalleAnterior.Rows) {
                    string idDetalle = ValueConverter.ToText(anterior[StringTable.Get(1043514087)]);
                    if (ValueConverter.IndexOfRow(dtDetalle, StringTable.Get(1043514087), idDetalle) == -1) {
                        debe = ValueConverter.ToDecimal(anterior[StringTable.Get(1043474121)]);
                        haber = ValueConverter.ToDecimal(anterior[StringTable.Get(1043474175)]);
                        cuenta = ValueConverter.ToText(anterior[StringTable.Get(1043474157)]);
                        centroCosto = ValueConverter.ToText(anterior[StringTable.Get(1043521749)]);
                        cmd.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043479360));
                        cmd.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), idDetalle, string.Empty);
                        cmd.EndBatch();
                        saldos.Accumulate(cuenta, centroCosto, haber * decimal.MinusOne, debe * decimal.MinusOne, ref cmd);
                    }
                }
            }
            diario.SetFields(idDocumento, fecha, entidad, JournalEntryWriter.SalesJournalType, AppConfig.ErrorTitle, decimal.One, StringTable.Get(1043513673), descripcion);
            // Record for the original id is queued before the rebuilt journal lines.
            diario.WriteTwoFieldRecord(idOriginal, entidad, ref cmd);
            // ---------------------------------
            // DETALLE
            int linea = 1;
            int lineaDiario = 0;
            foreach (DataRow detalle in dtDetalle.Rows) {
                string idDetalle = ValueConverter.ToText(detalle[StringTable.Get(1043514087)]);
                // Row state selects modified, new or unchanged handling, as in the other edit
                // branch.
                if (ValueConverter.ToText(detalle[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527260))) {
                    // linea modificada
                    cmd.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.Get(1043479360));
                    cmd.AddField(StringTable.Get(1043514087), idDetalle);
                    cmd.AddField(StringTable.Get(1043514066), idDocumento);
                    cmd.AddField(StringTable.Get(1043474157), ValueConverter.ToText(detalle[StringTable.Get(1043474157)]));
                    cmd.AddField(StringTable.Get(1043521749), ValueConverter.ToText(detalle[StringTable.Get(1043521749)]));
                    cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detalle[StringTable.Get(1043513930)]));
                    cmd.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474076)]));
                    cmd.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474062)]));
                    cmd.AddField(StringTable.Get(1043474175), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]));
                    cmd.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474110)]));
                    cmd.AddField(StringTable.Get(1043474121), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]));
                    cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
                    cmd.AddCondition(StringTable.Get(1043514087), StringTable.Get(1043515119), idDetalle, string.Empty);
                    cmd.EndBatch();
                    // The stored row's amounts are reversed before the incoming amounts are
                    // applied.
                    DataRow filaAnterior = ValueConverter.FindRow(dtDetalleAnterior, StringTable.Get(1043514087), idDetalle);
                    debe = ValueConverter.ToDecimal(filaAnterior[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(filaAnterior[StringTable.Get(1043474175)]);
                    cuenta = ValueConverter.ToText(filaAnterior[StringTable.Get(1043474157)]);
                    centroCosto = ValueConverter.ToText(filaAnterior[StringTable.Get(1043521749)]);
                    saldos.Accumulate(cuenta, centroCosto, haber * decimal.MinusOne, debe * decimal.MinusOne, ref cmd);
                    debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                    saldos.Accumulate(ValueConverter.ToText(detalle[StringTable.Get(1043474157)]), ValueConverter.ToText(detalle[StringTable.Get(1043521749)]), haber, debe, ref cmd);
                    string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                    cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                } else if (ValueConverter.ToText(detalle[StringTable.Get(1043527249)]).Equals(StringTable.Get(1043527240))) {
                    // linea nueva
                    debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                    cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
                    centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
                    // New-line ids use the running position, which includes earlier rows of any
                    // state.
                    string idNuevo = string.Concat(new string[] { idDocumento, StringTable.Get(1043514111), AppConfig.SystemUserName, StringTable.Get(1043514111), DateTime.Now.Ticks.ToString(), StringTable.Get(1043514111), linea.ToString() });
                    if (debe > 0 || haber > 0) {
                        cmd.StartNamedBatch(CommandBuilder.CommandKind.Insert, StringTable.Get(1043479360));
                        cmd.AddField(StringTable.Get(1043514087), idNuevo);
                        cmd.AddField(StringTable.Get(1043514066), idDocumento);
                        cmd.AddField(StringTable.Get(1043474157), cuenta);
                        cmd.AddField(StringTable.Get(1043521749), centroCosto);
                        cmd.AddField(StringTable.Get(1043513930), ValueConverter.ToText(detalle[StringTable.Get(1043513930)]));
                        cmd.AddField(StringTable.Get(1043474076), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474076)]));
                        cmd.AddField(StringTable.Get(1043474062), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474062)]));
                        cmd.AddField(StringTable.Get(1043474175), haber);
                        cmd.AddField(StringTable.Get(1043474110), ValueConverter.ToDecimal(detalle[StringTable.Get(1043474110)]));
                        cmd.AddField(StringTable.Get(1043474121), debe);
                        cmd.AddField(StringTable.Get(1043526518), DateTime.Now);
                        cmd.EndBatch();
                        string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                        cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                        saldos.Accumulate(cuenta, centroCosto, haber, debe, ref cmd);
                    }
                } else {
                    // linea sin cambios
                    debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
                    haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
                    cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
                    centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
                    string cuentaContable = ValueConverter.ToText(detalle[StringTable.Get(1043474094)]);
                    cuentas.AddAccountEntry(cuentaContable, haber, debe, StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
                }
                linea++;
            }
            // Closing header entry after every line.
            cuentas.AddAccountEntry(ValueConverter.ToText(cabecera[StringTable.Get(1043473678)]), cuentaPrincipal, ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473906)]), ValueConverter.ToDecimal(cabecera[StringTable.Get(1043473690)]), StringTable.Get(1043513442), ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]), ref cmd, ref lineaDiario, ref diario);
            // Linked entries for either form when the header flag is true.
            if (ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517271)) || ValueConverter.ToText(cabecera[StringTable.Get(1043473858)]).Equals(StringTable.Get(1043517250))) {
                if (ValueConverter.ToBoolean(cabecera[StringTable.Get(1043474136)]).Equals(true)) {
                    PostLinkedEntries(fecha, idOriginal, ValueConverter.ToText(cabecera[StringTable.Get(1043514025)]), ref cmd, ref diario);
                }
            }
            // Pending entries of the original id are removed before any re-add under the current
            // id.
            ventas.QueueRemoveEntries(idOriginal, centro, ref cmd);
            if (formaPago.Equals(StringTable.Get(1043473889)) || formaPago.Equals(StringTable.Get(1043474334))) {
                if (montoPago != 0) {
                    ventas.QueueAddEntry(idDocumento, cuentaPendiente, fecha, centro, montoPago, codigoPago, entidad, StringTable.Get(1043473993), ref cmd);
                }
            }
            // EJECUTAR
            string errEjecucion = string.Empty;
            // One Execute for the whole edit.
            int resultado = cmd.Execute(out errEjecucion);
            cmd = null;
            if (resultado == 0) {
                AuditLogger bitacora = new AuditLogger();
                bitacora.WriteStatusEntry(AuditLogger.StatusCode.Accounting, centroCostoCab, StringTable.Get(1043474403), string.Empty, idDocumento, AuditLogger.SortOrder.Modified, AccessChecker.CurrentUser, string.Empty, maquina, AppConfig.SystemUserName, DateTime.Now);
                // Returns the current id with the success key.
                result = TextConstants.ConcatWithSeparator(TextConstants.SecondaryKey, idDocumento);
            } else {
                result = TextConstants.ConcatWithSeparator(TextConstants.TertiaryKey, errEjecucion);
            }
        }
        return result;
    }
    //===============================================================================================
    public string ValidateBatchRows(string cadenaJSON)
    {
        // Deletes each listed document on its own: reverses its stored balances, deletes its
        // detail and header rows, queues a journal record, and executes a separate builder, so one
        // failure does not stop the rest. Failures go into an error table with the id, a status of
        // 1 and the message; successes are audited as deleted. Only the error table is returned,
        // empty when every document succeeds.
        string result = string.Empty;
        DataSet dataset = new DataSet("Json_Request");
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet dsReceived = JsonConvert.DeserializeObject<DataSet>(jsonUt.DecryptText(cadenaJSON, true));
        // A missing documents table yields null and the loop throws.
        DataTable dtDocumentos = dsReceived.Tables[StringTable.Get(1043527194)];
        // Columns are added untyped, so they hold strings and the status 1 assigned below is
        // stored as text.
        DataTable dtErrores = new DataTable(StringTable.Get(1043527177));
        dtErrores.Columns.Add(StringTable.Get(1043516248));
        dtErrores.Columns.Add(StringTable.Get(1043527249));
        dtErrores.Columns.Add(StringTable.Get(1043527210));
        foreach (DataRow documento in dtDocumentos.Rows) {
            string idDocumento = ValueConverter.ToText(documento[StringTable.Get(1043516248)]);
            // Every document uses the same fixed StringTable value as its cost center instead of a
            // value from the request.
            string centroCosto = StringTable.Get(1043473435);
            string maquina = ValueConverter.ToText(documento[StringTable.Get(1043527082)]);
            CommandBuilder cmd = new CommandBuilder();
            // Only InvalidOperationException, which ReverseDetailBalances throws on a query
            // failure, is caught: the document is recorded and skipped before any delete is
            // queued. Other exceptions end the whole call.
            try {
                ReverseDetailBalances(idDocumento, ref cmd);
            } catch (InvalidOperationException ex) {
                DataRow DR_Omitido = dtErrores.NewRow();
                DR_Omitido[StringTable.Get(1043516248)] = idDocumento;
                DR_Omitido[StringTable.Get(1043527249)] = 1;
                DR_Omitido[StringTable.Get(1043527210)] = ex.Message;
                dtErrores.Rows.Add(DR_Omitido);
                continue;
            }
            // The detail rows are selected by the document id key, not by a detail id, so all of
            // the document's lines go at once.
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043479360));
            cmd.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), idDocumento, string.Empty);
            cmd.EndBatch();
            // The header delete is queued after the detail delete in the same builder.
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043479259));
            cmd.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), idDocumento, string.Empty);
            cmd.EndBatch();
            // A fresh writer per document; the second argument is the system user name, where the
            // edit branches pass the entity.
            JournalEntryWriter diario = new JournalEntryWriter();
            diario.WriteTwoFieldRecord(idDocumento, AppConfig.SystemUserName, ref cmd);
            string errEjecucion = string.Empty;
            // Each document executes its own builder, so earlier successes stay in place when a
            // later document fails.
            int resultado = cmd.Execute(out errEjecucion);
            cmd = null;
            // Audit uses SortOrder.Deleted and the fixed cost-center value.
            if (resultado == 0) {
                AuditLogger bitacora = new AuditLogger();
                bitacora.WriteStatusEntry(AuditLogger.StatusCode.Accounting, centroCosto, StringTable.Get(1043474309), string.Empty, idDocumento, AuditLogger.SortOrder.Deleted, AccessChecker.CurrentUser, string.Empty, maquina, AppConfig.SystemUserName, DateTime.Now);
            } else {
                // Execution failures are recorded with the same status value as skipped documents.
                DataRow DR_Error = dtErrores.NewRow();
                DR_Error[StringTable.Get(1043516248)] = idDocumento;
                DR_Error[StringTable.Get(1043527249)] = 1;
                DR_Error[StringTable.Get(1043527210)] = errEjecucion;
                dtErrores.Rows.Add(DR_Error);
            }
        }
        dataset.Tables.Add(dtErrores);
        result = JsonConvert.SerializeObject(dataset, Formatting.Indented);
        string response = jsonUt.EncryptText(result, true);
        return StringTable.Get(1043516894) + response;
    }
    //===============================================================================================
    public string ProcessBatchRows(string cadenaJSON)
    {
        // Same per-document deletion as ValidateBatchRows, with one addition: pending sales
        // entries of each document are also queued for removal in its builder. One SalesRepository
        // serves all documents.
        string result = string.Empty;
        SalesRepository ventas = new SalesRepository();
        DataSet dataset = new DataSet("Json_Request");
        RemoteInvoker jsonUt = new RemoteInvoker(AppConfig.ServiceUrl);
        DataSet dsReceived = JsonConvert.DeserializeObject<DataSet>(jsonUt.DecryptText(cadenaJSON, true));
        // Documents come from the same named table as in ValidateBatchRows.
        DataTable dtDocumentos = dsReceived.Tables[StringTable.Get(1043527194)];
        DataTable dtErrores = new DataTable(StringTable.Get(1043527177));
        dtErrores.Columns.Add(StringTable.Get(1043516248));
        dtErrores.Columns.Add(StringTable.Get(1043527249));
        dtErrores.Columns.Add(StringTable.Get(1043527210));
        foreach (DataRow documento in dtDocumentos.Rows) {
            string idDocumento = ValueConverter.ToText(documento[StringTable.Get(1043516248)]);
            string centroCosto = StringTable.Get(1043473435);
            string maquina = ValueConverter.ToText(documento[StringTable.Get(1043527082)]);
            CommandBuilder cmd = new CommandBuilder();
            try {
                // A query failure while reversing balances skips just this document.
                ReverseDetailBalances(idDocumento, ref cmd);
            } catch (InvalidOperationException ex) {
                DataRow DR_Omitido = dtErrores.NewRow();
                DR_Omitido[StringTable.Get(1043516248)] = idDocumento;
                DR_Omitido[StringTable.Get(1043527249)] = 1;
                DR_Omitido[StringTable.Get(1043527210)] = ex.Message;
                dtErrores.Rows.Add(DR_Omitido);
                continue;
            }
            // Detail rows go first, then the header, then the journal record and pending-entry
            // removal.
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043479360));
            cmd.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), idDocumento, string.Empty);
            cmd.EndBatch();
            cmd.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.Get(1043479259));
            cmd.AddCondition(StringTable.Get(1043516248), StringTable.Get(1043515119), idDocumento, string.Empty);
            cmd.EndBatch();
            JournalEntryWriter diario = new JournalEntryWriter();
            diario.WriteTwoFieldRecord(idDocumento, AppConfig.SystemUserName, ref cmd);
            // The fixed cost-center value is passed as the center for the removal.
            ventas.QueueRemoveEntries(idDocumento, centroCosto, ref cmd);
            string errEjecucion = string.Empty;
            // Each document is executed on its own; the builder reference is dropped afterwards.
            int resultado = cmd.Execute(out errEjecucion);
            cmd = null;
            if (resultado == 0) {
                AuditLogger bitacora = new AuditLogger();
                bitacora.WriteStatusEntry(AuditLogger.StatusCode.Accounting, centroCosto, StringTable.Get(1043474309), string.Empty, idDocumento, AuditLogger.SortOrder.Deleted, AccessChecker.CurrentUser, string.Empty, maquina, AppConfig.SystemUserName, DateTime.Now);
            } else {
                DataRow DR_Error = dtErrores.NewRow();
                DR_Error[StringTable.Get(1043516248)] = idDocumento;
                DR_Error[StringTable.Get(1043527249)] = 1;
                DR_Error[StringTable.Get(1043527210)] = errEjecucion;
                dtErrores.Rows.Add(DR_Error);
            }
        }
        dataset.Tables.Add(dtErrores);
        result = JsonConvert.SerializeObject(dataset, Formatting.Indented);
        string response = jsonUt.EncryptText(result, true);
        return StringTable.Get(1043516894) + response;
    }
    //===============================================================================================
    private void PostLinkedEntries(DateTime fecha, string idOriginal, string descripcion, ref CommandBuilder cmd, ref JournalEntryWriter diario)
    {
        // Queries rows linked to idOriginal and appends one journal entry per row whose type
        // matches one of two StringTable values; then, when the last row's flag is set, adds a
        // single closing entry for its main account. A query failure returns silently and leaves
        // the caller's builder untouched. It uses its own AccountLookup and its own line counter
        // starting at 0.
        string tipo = string.Empty;
        string cuentaPrincipal = string.Empty;
        string SQLCmd = string.Empty;
        AccountLookup cuentas = new AccountLookup(DatabaseContext.Connection, AppConfig.SystemUserName);
        SQLCmd = StringTable.Get(1043474364);
        XData xdVinculados = new XData(DatabaseContext.Connection) { SQLCommand = SQLCmd };
        // The linked rows are selected by idOriginal bound under its own parameter key.
        xdVinculados.AddParameter(StringTable.Get(1043472437), idOriginal);
        DataTable dtVinculados = null;
        // This overload returns no error text; any value above zero simply ends the method.
        if (xdVinculados.ExecuteSQLQueryToDataTable(StringTable.Get(1043479360), ref dtVinculados, true) > 0) {
            return;
        }
        int lineaDiario = 0;
        decimal montoPrincipal = 0;
        bool registrarPrincipal = false;
        // Each row's account, form and amount feed one entry; rows of any other type are skipped.
        foreach (DataRow fila in dtVinculados.Rows) {
            string cuentaContable = ValueConverter.ToText(fila[StringTable.Get(1043474094)]);
            string formaPago = ValueConverter.ToText(fila[StringTable.Get(1043473858)]);
            decimal monto = ValueConverter.ToDecimal(fila[StringTable.Get(1043472855)]);
            // These four values are overwritten on every row, so after the loop they hold the last
            // row's values. An empty result leaves the flag false and adds nothing more.
            cuentaPrincipal = ValueConverter.ToText(fila[StringTable.Get(1043473678)]);
            tipo = ValueConverter.ToText(fila[StringTable.Get(1043472837)]);
            montoPrincipal = ValueConverter.ToDecimal(fila[StringTable.Get(1043473906)]);
            registrarPrincipal = ValueConverter.ToBoolean(fila[StringTable.Get(1043474136)]);
            if (tipo.Equals(StringTable.Get(1043473435))) {
                // Both type branches make the same call: zero in the first amount slot and the row
                // amount in the second.
                cuentas.AddAccountEntry(cuentaContable, decimal.Zero, monto, StringTable.Get(1043513442), formaPago, ref cmd, ref lineaDiario, ref diario);
            } else if (tipo.Equals(StringTable.Get(1043472868))) {
                cuentas.AddAccountEntry(cuentaContable, decimal.Zero, monto, StringTable.Get(1043513442), formaPago, ref cmd, ref lineaDiario, ref diario);
            }
        }
        // The closing entry puts montoPrincipal in the first amount slot and zero in the second,
        // the reverse of the per-row entries, and passes the matched type as the form.
        if (registrarPrincipal) {
            if (tipo.Equals(StringTable.Get(1043473435))) {
                // Returning here ensures at most one closing entry even when both type values
                // could match.
                cuentas.AddAccountEntry(cuentaPrincipal, string.Empty, montoPrincipal, decimal.Zero, StringTable.Get(1043513442), StringTable.Get(1043473435), ref cmd, ref lineaDiario, ref diario);
                return;
            }
            if (tipo.Equals(StringTable.Get(1043472868))) {
                cuentas.AddAccountEntry(cuentaPrincipal, string.Empty, montoPrincipal, decimal.Zero, StringTable.Get(1043513442), StringTable.Get(1043472868), ref cmd, ref lineaDiario, ref diario);
            }
        }
    }
    //===============================================================================================
    private void ReverseDetailBalances(string idDocumento, ref CommandBuilder cmd)
    {
        // Loads a document's stored detail rows with the same query the edit branches use and
        // queues a negated balance change for each into the caller's builder. A query failure
        // throws InvalidOperationException carrying the error text, which the batch methods catch;
        // a null table returns without queuing anything.
        DataTable dtDetalle = null;
        decimal debe = 0;
        decimal haber = 0;
        string cuenta = string.Empty;
        string centroCosto = string.Empty;
        XData xdDetalle = new XData(DatabaseContext.Connection);
        // A local accumulator; the changes still land in the caller's builder through the ref
        // argument.
        BalanceAccumulator saldos = new BalanceAccumulator();
        xdDetalle.SQLCommand = StringTable.Get(1043473977);
        xdDetalle.AddParameter(StringTable.Get(1043515707), idDocumento);
        dtDetalle = null;
        string errConsulta = string.Empty;
        // Throwing rather than returning lets the caller skip the document before any delete is
        // queued.
        if (xdDetalle.ExecuteSQLQueryToDataTableErrTxt(StringTable.Get(1043479360), ref dtDetalle, out errConsulta, true) > 0) {
            throw new InvalidOperationException(errConsulta);
        }
        // Nothing to reverse when the query produced no table.
        if (dtDetalle == null) {
            return;
        }
        foreach (DataRow detalle in dtDetalle.Rows) {
            debe = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474121)]);
            haber = ValueConverter.ToDecimal(detalle[StringTable.Get(1043474175)]);
            cuenta = ValueConverter.ToText(detalle[StringTable.Get(1043474157)]);
            centroCosto = ValueConverter.ToText(detalle[StringTable.Get(1043521749)]);
            // Both amounts are negated before accumulation: a stored line with debe 20 and haber 0
            // queues Accumulate with 0 and -20 for its account and cost center.
            saldos.Accumulate(cuenta, centroCosto, haber * decimal.MinusOne, debe * decimal.MinusOne, ref cmd);
        }
    }
}
