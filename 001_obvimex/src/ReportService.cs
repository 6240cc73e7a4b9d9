/*
 * Serves encrypted JSON requests over the shared database connection. Each method decrypts the
 * request with RemoteInvoker, reads its parameters table and runs parameterized queries. The two
 * readers serialize a DataSet of results to indented JSON, encrypt it and prefix a fixed string.
 * ExportAll gathers a fixed series of tables, GetPagedData returns a header row of count and
 * paging figures plus one page of rows, and RunProcedure runs a single update. A failed query ends
 * a reader early with unencrypted error text.
 */
using System;
using System.Data;

using Newtonsoft.Json;

using Pelvonor.Database;

internal sealed class ReportService
{
    /// <summary>
    /// GetPagedData sets these two fields, and they persist across calls on the same instance.
    /// </summary>
    private long pageCount;
    private int pageIndex;

    public ReportService()
    {
    }

    /// <summary>
    /// Runs thirteen queries in a fixed order, and each one adds its table to cEmitidos. The
    /// response's table order therefore follows the code below.
    /// </summary>
    public string ExportAll(string as_QUOTE)
    {
        string ls_sql, ls_filtro, ls_filtro_pag, err = string.Empty;
        System.Data.DataTable gd = null;

        string resultado = string.Empty;

        System.Data.DataSet cEmitidos = new System.Data.DataSet(StringTable.att(1043516645));
        RemoteInvoker json = new RemoteInvoker(AppConfig.ServiceUrl);
        // Only the parameters table of the decrypted request is used.
        System.Data.DataTable jObject_parametros = JsonConvert.DeserializeObject<System.Data.DataSet>(json.DecryptText(as_QUOTE, true)).Tables[StringTable.att(1043516561)];

        string x_document_institution;
        x_document_institution = string.Empty;
        string x_document_institution_nit;
        x_document_institution_nit = string.Empty;


        // Values come from the last parameter row. With no rows, both stay empty and are still
        // passed to every query.
        foreach (System.Data.DataRow dr in jObject_parametros.Rows)
        {
            x_document_institution = ValueConverter.ToText(dr[StringTable.att(1043559707)]);
            x_document_institution_nit = ValueConverter.ToText(dr[StringTable.att(1043529480)]);
        }

        // This filter is appended to the first ten queries, each of which binds the same two
        // parameters.
        ls_filtro = StringTable.att(1043560075);
        ls_filtro += StringTable.att(1043560023);
        ls_filtro += StringTable.att(1043560035);
        ls_filtro += StringTable.att(1043559984);

        // This separate filter is used only by the eleventh query. GetPagedData builds the same
        // three fragments.
        ls_filtro_pag = StringTable.att(1043561566);
        ls_filtro_pag += StringTable.att(1043561596);
        ls_filtro_pag += StringTable.att(1043561483);

        ls_sql = StringTable.att(1043559685) + ls_filtro;
        XData ld = new XData(DatabaseContext.Connection);
        ld.SQLCommand = ls_sql;
        ld.AddParameter(StringTable.att(1043502566), x_document_institution);
        ld.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        // On failure the method returns the error joined to a default key, unencrypted, and drops
        // the tables already gathered.
        if (ld.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043501673), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        // Reset before each query so the ref argument starts from null instead of the table the
        // set now holds. Every block below repeats this step.
        gd = null;


        // The next eight blocks repeat the same pattern, each with a different query string and
        // table name.
        ls_sql = StringTable.att(1043560410) + ls_filtro;
        XData gdgg = new XData(DatabaseContext.Connection);
        gdgg.SQLCommand = ls_sql;
        gdgg.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdgg.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdgg.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043559768), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043560309) + ls_filtro;
        XData gdv = new XData(DatabaseContext.Connection);
        gdv.SQLCommand = ls_sql;
        gdv.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdv.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdv.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043509513), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043558636) + ls_filtro;
        XData gdgv = new XData(DatabaseContext.Connection);
        gdgv.SQLCommand = ls_sql;
        gdgv.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdgv.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdgv.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043509909), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043558411) + ls_filtro;
        XData gdvc = new XData(DatabaseContext.Connection);
        gdvc.SQLCommand = ls_sql;
        gdvc.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdvc.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdvc.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043493166), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043558817) + ls_filtro;
        XData gdcd = new XData(DatabaseContext.Connection);
        gdcd.SQLCommand = ls_sql;
        gdcd.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdcd.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdcd.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043498967), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043559124) + ls_filtro;
        XData gdcx = new XData(DatabaseContext.Connection);
        gdcx.SQLCommand = ls_sql;
        gdcx.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdcx.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdcx.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043500101), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043559029) + ls_filtro;
        XData gdcv = new XData(DatabaseContext.Connection);
        gdcv.SQLCommand = ls_sql;
        gdcv.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdcv.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdcv.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043559757), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043559401) + ls_filtro;
        XData gdcb = new XData(DatabaseContext.Connection);
        gdcb.SQLCommand = ls_sql;
        gdcb.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdcb.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdcb.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043500745), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        ls_sql = StringTable.att(1043559188) + ls_filtro;
        XData gdcc = new XData(DatabaseContext.Connection);
        gdcc.SQLCommand = ls_sql;
        gdcc.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdcc.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdcc.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043472347), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        // Uses the paging filter with the same two parameters, but no page size is appended here.
        ls_sql = StringTable.att(1043561708) + ls_filtro_pag;
        XData gdj = new XData(DatabaseContext.Connection);
        gdj.SQLCommand = ls_sql;
        gdj.AddParameter(StringTable.att(1043502566), x_document_institution);
        gdj.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdj.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043471729), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        // Binds only the second parameter and appends no filter.
        ls_sql = StringTable.att(1043561511);
        XData gdk = new XData(DatabaseContext.Connection);
        gdk.SQLCommand = ls_sql;
        gdk.AddParameter(StringTable.att(1043512880), x_document_institution_nit);

        if (gdk.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043501731), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;


        // Takes no parameters, so its rows do not depend on the request.
        ls_sql = StringTable.att(1043561905);
        XData gdp = new XData(DatabaseContext.Connection);
        gdp.SQLCommand = ls_sql;

        if (gdp.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043482652), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        cEmitidos.Tables.Add(gd);
        gd = null;

        // All tables are serialized together, and the encrypted text is returned after the same
        // fixed prefix that GetPagedData uses.
        resultado = JsonConvert.SerializeObject(cEmitidos, Formatting.Indented);
        string xmlEncriptado = json.EncryptText(resultado, true);
        return StringTable.att(1043516894) + xmlEncriptado;
    }

    /// <summary>
    /// Updates one record. The id from the last parameter row selects it, and an update batch sets
    /// one field to true.
    /// </summary>
    public string RunProcedure(string as_QUOTE)
    {
        string ls_respuesta = string.Empty;
        RemoteInvoker json = new RemoteInvoker(AppConfig.ServiceUrl);
        System.Data.DataTable jObject_parametros = JsonConvert.DeserializeObject<System.Data.DataSet>(json.DecryptText(as_QUOTE, true)).Tables[StringTable.att(1043516561)];

        string ls_id = string.Empty;
        foreach (System.Data.DataRow dr in jObject_parametros.Rows)
        {
            ls_id = ValueConverter.ToText(dr[StringTable.att(1043516248)]);
        }

        CommandBuilder lib = new CommandBuilder();
        lib.StartNamedBatch(CommandBuilder.CommandKind.Update, StringTable.att(1043471729));
        lib.AddField(StringTable.att(1043470363), true);
        lib.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), ls_id, string.Empty);
        lib.EndBatch();

        string ls_error = string.Empty;
        // The result code and error text are discarded. The method returns the empty string
        // whatever Execute reports.
        lib.Execute(out ls_error);
        return ls_respuesta;
    }

    /// <summary>
    /// Counts the matching rows, derives the page count, clamps the requested page and then fetches
    /// that page. It returns a header table followed by the data table.
    /// </summary>
    public string GetPagedData(string as_QUOTE)
    {
        string ls_sql_datos, ls_filtro, ls_sql_conteo;
        System.Data.DataTable gd_paginas;
        System.Data.DataTable gd;
        System.Data.DataRow ldr;
        long ln_total, ln_paginas;
        string err = string.Empty;
        string resultado = string.Empty;

        ln_total = 0L;
        ln_paginas = 0L;
        // The response set takes its name from the same StringTable entry as ExportAll's.
        System.Data.DataSet respuesta = new System.Data.DataSet(StringTable.att(1043516645));
        RemoteInvoker json = new RemoteInvoker(AppConfig.ServiceUrl);
        System.Data.DataTable jObject_parametros = JsonConvert.DeserializeObject<System.Data.DataSet>(json.DecryptText(as_QUOTE, true)).Tables[StringTable.att(1043516561)];

        string x_document_institution = string.Empty;
        foreach (System.Data.DataRow dr in jObject_parametros.Rows)
        {
            x_document_institution = ValueConverter.ToText(dr[StringTable.att(1043559707)]);
            // The index is written to the field, so with no parameter rows it keeps the value from
            // an earlier call on this instance, or zero on a new instance.
            pageIndex = ValueConverter.ToInt(dr[StringTable.att(1043515603)]);
        }

        ls_sql_datos = StringTable.att(1043561833);
        ls_sql_conteo = StringTable.att(1043561766);
        ls_filtro = StringTable.att(1043561566);
        ls_filtro += StringTable.att(1043561596);
        ls_filtro += StringTable.att(1043561483);
        ls_sql_datos += ls_filtro;
        ls_sql_conteo += ls_filtro;

        XData ldc = new XData(DatabaseContext.Connection);
        gd = null;
        ldc.SQLCommand = ls_sql_conteo;
        ldc.AddParameter(StringTable.att(1043502566), x_document_institution);
        // Here the second parameter is bound to the system user name. ExportAll binds the
        // request's value under the same parameter name.
        ldc.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        if (ldc.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043516144), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        // The total stays zero when the count query returns no rows.
        if (gd.Rows.Count > 0)
        {
            ln_total = Convert.ToInt64(gd.Rows[0][StringTable.att(1043516129)]);
        }

        // Ceiling division by PageSize, which must not be zero. For example, 45 rows at 20 per
        // page give 45 / 20 + 1 = 3 pages, 40 rows give exactly 2 pages, and 0 rows give 0.
        if (ln_total % AppConfig.PageSize == 0L)
        {
            ln_paginas = ln_total / AppConfig.PageSize;
        }
        else
        {
            ln_paginas = ln_total / AppConfig.PageSize + 1L;
        }
        // The page count is kept on the instance alongside pageIndex.
        pageCount = ln_paginas;
        // Indexes past the last page fall back to the first. For example, page index 5 with 3
        // pages becomes 0, and with 0 pages any index of 0 or more becomes 0.
        if (pageIndex + 1 > ln_paginas)
        {
            pageIndex = 0;
        }

        // The header table has one row: institution, total row count, the page index actually used
        // after clamping, and the page count.
        gd_paginas = new System.Data.DataTable(StringTable.att(1043516561));
        gd_paginas.Columns.Add(StringTable.att(1043516141));
        gd_paginas.Columns.Add(StringTable.att(1043516056), typeof(long));
        gd_paginas.Columns.Add(StringTable.att(1043515603), typeof(int));
        gd_paginas.Columns.Add(StringTable.att(1043516041), typeof(long));
        ldr = gd_paginas.NewRow();
        ldr[StringTable.att(1043516141)] = x_document_institution;
        ldr[StringTable.att(1043516056)] = ln_total;
        ldr[StringTable.att(1043515603)] = pageIndex;
        ldr[StringTable.att(1043516041)] = ln_paginas;
        gd_paginas.Rows.Add(ldr);
        respuesta.Tables.Add(gd_paginas);

        ls_sql_datos += StringTable.att(1043580995);
        // The page size and the row offset pageIndex * PageSize are joined into the SQL text
        // between fixed fragments. For example, page index 2 at 20 per page gives an offset of 40.
        ls_sql_datos = ls_sql_datos + StringTable.att(1043525962) + AppConfig.PageSize.ToString() + StringTable.att(1043516075) + (pageIndex * AppConfig.PageSize).ToString() + StringTable.att(1043521293);

        XData ldd = new XData(DatabaseContext.Connection);
        gd = null;
        ldd.SQLCommand = ls_sql_datos;
        ldd.AddParameter(StringTable.att(1043502566), x_document_institution);
        ldd.AddParameter(StringTable.att(1043512880), AppConfig.SystemUserName);
        // Uses the same error path as the count query, and the header table built above is
        // discarded with it.
        if (ldd.ExecuteSQLQueryToDataTableErrTxt(StringTable.att(1043515931), ref gd, out err, true) > 0)
        {
            return TextConstants.ConcatWithSeparator(TextConstants.DefaultKey, err);
        }
        // The data rows follow the header table in the response set.
        respuesta.Tables.Add(gd);

        resultado = JsonConvert.SerializeObject(respuesta, Formatting.Indented);
        string xmlEncriptado = json.EncryptText(resultado, true);
        return StringTable.att(1043516894) + xmlEncriptado;
    }
}
