/*
 * Imports commission data for a batch of ids sent as encrypted JSON. ImportJson2 decrypts and
 * deserializes the request, validates its note table and runs two repository checks per row. It
 * then fills one CommandBuilder per id with removal entries, the per-row records ImportRows
 * derives from a query, two delete batches and a journal record, and executes it. Successes go to
 * the audit log. Failures become rows of a result table, which is serialized, encrypted and
 * prefixed as the response.
 */
using obvimex;
using System;
using System.Data;

using Newtonsoft.Json;

using Pelvonor.Database;

internal sealed partial class CommissionReportService
{
    /// <summary>
    /// Reads the rows stored for one id and queues a transfer entry, a zeroed status record and a
    /// flagged record for each row on the caller's builder. Nothing runs until the caller executes
    /// that builder.
    /// </summary>
    private void ImportRows(string as_QUOTE, ref CommandBuilder ib)
    {
        SalesRepository ar = new SalesRepository();

        // These two values are overwritten on every row, so only the last row's id and difference
        // reach the rate record after the loop.
        string ln_vrte_id = string.Empty;
        decimal ln_dife = 0;

        System.Data.DataTable gd;
        string ls_lnea_incl_com;
        decimal ln_prcntje_trfa;

        string ls_sql = StringTable.att(1043572204);
        XData ld = new XData(DatabaseContext.Connection);
        ld.SQLCommand = ls_sql;
        ld.AddParameter(StringTable.att(1043515707), as_QUOTE);
        gd = null;
        // A positive result is treated as a query failure. The builder is cleared to null so the
        // caller does not execute what it has already queued.
        if (ld.ExecuteSQLQueryToDataTable(StringTable.att(1043527350), ref gd, true) > 0)
        {
            ib = null;
            return;
        }
        // A null table returns and leaves the builder holding only the commands the caller already
        // queued.
        if (gd == null)
        {
            return;
        }


        foreach (System.Data.DataRow dr in gd.Rows)
        {
            string lsItemId = ValueConverter.ToText(dr[StringTable.att(1043527328)]);
            ls_lnea_incl_com = ValueConverter.ToText(dr[StringTable.att(1043522239)]);
            ln_prcntje_trfa = ValueConverter.ToDecimal(dr[StringTable.att(1043513866)]);
            decimal ln_vlor_bse_clclo = ValueConverter.ToDecimal(dr[StringTable.att(1043495082)]);

            ar.QueueTransferEntries(ValueConverter.ToText(dr[StringTable.att(1043582398)]), ValueConverter.ToText(dr[StringTable.att(1043579021)]), ls_lnea_incl_com, ValueConverter.ToDecimal(dr[StringTable.att(1043582376)]), ln_prcntje_trfa, Decimal.Zero, ref ib);

            ar.QueueZeroedStatusRecord(lsItemId, as_QUOTE, ls_lnea_incl_com, ref ib);

            ar.QueueFlaggedRecord(ls_lnea_incl_com, ValueConverter.ToText(dr[StringTable.att(1043495049)]), ValueConverter.ToText(dr[StringTable.att(1043522171)]), ln_prcntje_trfa, ln_vlor_bse_clclo, ValueConverter.ToText(dr[StringTable.att(1043521749)]), false, ref ib);

            ln_vrte_id = ValueConverter.ToText(dr[StringTable.att(1043579021)]);
            ln_dife = ValueConverter.ToDecimal(dr[StringTable.att(1043521717)]);
        }
        // Queues one rate record with the sign flipped: a difference of 12.50 queues -12.50. With
        // no rows the difference stays zero and nothing is queued.
        if (ln_dife != Decimal.Zero)
        {
            ar.QueueRateRecord(ln_vrte_id, ln_dife * Decimal.MinusOne, ref ib);
        }
        gd = null;
    }

    public string ImportJson2(string as_QUOTE)
    {
        CommandBuilder lib;

        System.Data.DataTable gd;
        System.Data.DataRow ldr;

        SalesRepository ar = new SalesRepository();

        string ls_respuesta = string.Empty;

        System.Data.DataSet jsonResponse = new System.Data.DataSet(StringTable.att(1043516645));
        RemoteInvoker json = new RemoteInvoker(AppConfig.ServiceUrl);
        // The request text is decrypted before JSON parsing, and the tables are then looked up by
        // name.
        System.Data.DataSet JSONObject = JsonConvert.DeserializeObject<System.Data.DataSet>(json.DecryptText(as_QUOTE, true));

        System.Data.DataTable jObject_parametros;
        System.Data.DataTable jObject_nota;


        jObject_parametros = JSONObject.Tables[StringTable.att(1043516561)];
        jObject_nota = JSONObject.Tables[StringTable.att(1043527194)];

        // The result table gets one row per failed id, holding the id, a flag of 1 and a message.
        // Successful ids add no row.
        gd = new System.Data.DataTable(StringTable.att(1043527177));
        gd.Columns.Add(StringTable.att(1043516248));
        gd.Columns.Add(StringTable.att(1043527249));
        gd.Columns.Add(StringTable.att(1043527210));

        // This check and the two checks below return their message as is, without the encryption
        // and prefix used for the normal response.
        ls_respuesta = ValidateRows(jObject_nota, StringTable.att(1043495646));
        if (ls_respuesta != string.Empty)
        {
            return ls_respuesta;
        }



        foreach (System.Data.DataRow dr in jObject_nota.Rows)
        {
            string ls_pbl_vrbls_cmpos_id = ValueConverter.ToText(dr[StringTable.att(1043516248)]);
            string ls_proceso = StringTable.att(1043498218);
            string ls_cdgo_clnte = ValueConverter.ToText(dr[StringTable.att(1043527082)]);
            string ls_dcmnto_tpo_nvel = StringTable.att(1043498218);

            // A message here stops the whole import. Ids handled in earlier iterations have
            // already been executed, and the result rows collected so far are dropped.
            ls_respuesta = ar.BuildInventoryReport(ls_pbl_vrbls_cmpos_id, string.Empty);
            if (ls_respuesta != string.Empty)
            {
                return ls_respuesta;
            }
            ls_respuesta = ar.BuildNamedLabel(string.Empty, ls_pbl_vrbls_cmpos_id, string.Empty);
            if (ls_respuesta != string.Empty)
            {
                return ls_respuesta;
            }

            string ls_resultado_proceso;
            // Each id gets a new builder, so one id's failure does not discard another id's
            // commands.
            lib = new CommandBuilder();
            ar.QueueRemoveEntries(ls_pbl_vrbls_cmpos_id, ls_dcmnto_tpo_nvel, ref lib);
            ImportRows(ls_pbl_vrbls_cmpos_id, ref lib);
            // A null builder means ImportRows' query failed. The id is reported, and its queued
            // removal entries are never executed.
            if (lib == null)
            {
                ldr = gd.NewRow();
                ldr[StringTable.att(1043516248)] = ls_pbl_vrbls_cmpos_id;
                ldr[StringTable.att(1043527249)] = 1;
                ldr[StringTable.att(1043527210)] = "Import rows could not be read.";
                gd.Rows.Add(ldr);
                continue;
            }

            lib.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043496764));
            lib.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), ls_pbl_vrbls_cmpos_id, string.Empty);
            lib.EndBatch();
            lib.StartNamedBatch(CommandBuilder.CommandKind.Delete, StringTable.att(1043502037));
            lib.AddCondition(StringTable.att(1043516248), StringTable.att(1043515119), ls_pbl_vrbls_cmpos_id, string.Empty);
            lib.EndBatch();


            JournalEntryWriter dt = new JournalEntryWriter();
            dt.WriteTwoFieldRecord(ls_pbl_vrbls_cmpos_id, AppConfig.SystemUserName, ref lib);

            ls_resultado_proceso = string.Empty;
            // All commands queued for this id run in one Execute call. Zero means success, and any
            // other value is reported with the returned text.
            int ln_result = lib.Execute(out ls_resultado_proceso);
            lib = null;

            if (ln_result == 0)
            {
                AuditLogger ss = new AuditLogger();
                // Written only on success, stamped with the local time.
                ss.WriteStatusEntry(AuditLogger.StatusCode.Processed, ls_proceso, StringTable.att(1043572366), string.Empty, ls_pbl_vrbls_cmpos_id, AuditLogger.SortOrder.Descending, AccessChecker.bis, string.Empty, ls_cdgo_clnte, AppConfig.SystemUserName, System.DateTime.Now);
            }
            else
            {
                ldr = gd.NewRow();
                ldr[StringTable.att(1043516248)] = ls_pbl_vrbls_cmpos_id;
                ldr[StringTable.att(1043527249)] = 1;
                ldr[StringTable.att(1043527210)] = ls_resultado_proceso;
                gd.Rows.Add(ldr);
                continue;
            }
        }

        jsonResponse.Tables.Add(gd);
        ls_respuesta = JsonConvert.SerializeObject(jsonResponse, Newtonsoft.Json.Formatting.Indented);

        string ls_QUOTE = json.EncryptText(ls_respuesta, true);
        return StringTable.att(1043516894) + ls_QUOTE;
    }
}
