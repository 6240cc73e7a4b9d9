/*
 * Records one log entry per call, in four kinds: status, action, result and system event. Each
 * Write method follows the same path. It builds an id from a prefix plus the entry's timestamp,
 * maps its kind enum and its SortOrder argument to lookup-table text through switches, and adds
 * the fields in a fixed order to one named batch on a CommandBuilder. It then closes and executes
 * the batch, and on a nonzero result passes the builder's response text to FileLogger. The only
 * instance state is conn_, which only WriteSystemEntry reads, so the methods need no particular
 * call order.
 */
using System;
using Pelvonor.Database;

namespace obvimex
{
    sealed partial class AuditLogger
    {
        /// <summary>
        /// Connection given to the constructor. Only WriteSystemEntry passes it to CommandBuilder,
        /// and when it is null that method builds its command without a connection instead.
        /// </summary>
        private XConnection conn_;

        /// <summary>
        /// Stores the connection as given, without checking it; a null argument ends up the same as
        /// the parameterless constructor.
        /// </summary>
        public AuditLogger(XConnection conn)
        {
            conn_ = conn;
        }

        /// <summary>
        /// Leaves conn_ null, so every writer, WriteSystemEntry included, builds its CommandBuilder
        /// without a connection.
        /// </summary>
        public AuditLogger()
        {
            conn_ = null;
        }

        /// <summary>
        /// Returns the generated id even when the write fails, so the return value does not show
        /// success; a failure only reaches FileLogger. Besides the common fields, this writer also
        /// records host and prog.
        /// </summary>
        public string WriteStatusEntry(StatusCode status_, string procid, string procname, string host, string prog, SortOrder order_, string objt, string objn, string oper, string desc, DateTime tgl)
        {
            // Blocks the calling thread for 100 ms before anything is built. WriteActionEntry and
            // WriteResultEntry do the same; WriteSystemEntry does not.
            System.Threading.Thread.Sleep(100);
            // The id is this writer's prefix followed by tgl formatted with a pattern shared by
            // all four writers, then the millisecond. Three lookup substrings are then removed
            // from the timestamp-and-millisecond part. The id comes only from tgl, so two calls
            // with the same tgl give the same id, and the 100 ms pause does not change that. The
            // millisecond is not padded: 7 ms adds one digit and 70 ms adds two.
            string uuid_ = StringTable.Get(1043541484) + (tgl.ToString(StringTable.Get(1043541401)) + tgl.Millisecond.ToString()).Replace(StringTable.Get(1043521293), string.Empty).Replace(StringTable.Get(1043524367), string.Empty).Replace(StringTable.Get(1043520264), string.Empty);
            // ret receives the builder's response text. jslog and order start empty so that an
            // unmapped enum value still produces a field.
            string ret = string.Empty;
            string jslog = string.Empty;
            string order = string.Empty;
            // A fresh builder with no connection on every call. The batch name passed next differs
            // for each writer, while the field keys added below are shared by all four.
            CommandBuilder ip_ = new CommandBuilder();
            ip_.StartNamedBatch(CommandBuilder.CommandKind.CONN_JSON, StringTable.Get(1043541388));

            // Maps each listed StatusCode member to its lookup text. There is no default branch,
            // so a value not listed leaves jslog empty, and the entry is still written with an
            // empty kind field rather than failing.
            switch (status_)
            {
                case StatusCode.Status0:
                    jslog = StringTable.Get(1043541331);
                    break;
                case StatusCode.Status1:
                    jslog = StringTable.Get(1043541340);
                    break;
                case StatusCode.Status2:
                    jslog = StringTable.Get(1043541324);
                    break;
                case StatusCode.Status3:
                    jslog = StringTable.Get(1043541350);
                    break;
                case StatusCode.Status4:
                    jslog = StringTable.Get(1043541270);
                    break;
                case StatusCode.Status5:
                    jslog = StringTable.Get(1043541256);
                    break;
                case StatusCode.Status6:
                    jslog = StringTable.Get(1043541282);
                    break;
                case StatusCode.Status7:
                    jslog = StringTable.Get(1043541723);
                    break;
                case StatusCode.Status8:
                    jslog = StringTable.Get(1043541750);
                    break;
                case StatusCode.Status9:
                    jslog = StringTable.Get(1043541649);
                    break;
                case StatusCode.Status10:
                    jslog = StringTable.Get(1043541641);
                    break;
                case StatusCode.Status11:
                    jslog = StringTable.Get(1043541675);
                    break;
                case StatusCode.Status12:
                    jslog = StringTable.Get(1043541573);
                    break;
                case StatusCode.Status13:
                    jslog = StringTable.Get(1043541624);
                    break;
                case StatusCode.Status14:
                    jslog = StringTable.Get(1043541614);
                    break;
                case StatusCode.Status15:
                    jslog = StringTable.Get(1043541533);
                    break;
                case StatusCode.Status16:
                    jslog = StringTable.Get(1043541557);
                    break;
                case StatusCode.Status17:
                    jslog = StringTable.Get(1043541548);
                    break;
                case StatusCode.Status18:
                    jslog = StringTable.Get(1043541953);
                    break;
                case StatusCode.Status19:
                    jslog = StringTable.Get(1043542000);
                    break;
                case StatusCode.Status20:
                    jslog = StringTable.Get(1043541991);
                    break;
                case StatusCode.Status21:
                    jslog = StringTable.Get(1043541910);
                    break;
                case StatusCode.Status22:
                    jslog = StringTable.Get(1043541892);
                    break;
                case StatusCode.Status23:
                    jslog = StringTable.Get(1043541927);
                    break;
                case StatusCode.Status24:
                    jslog = StringTable.Get(1043541844);
                    break;
                case StatusCode.Status25:
                    jslog = StringTable.Get(1043541880);
                    break;
                case StatusCode.Status26:
                    jslog = StringTable.Get(1043541786);
                    break;
                case StatusCode.Status27:
                    jslog = StringTable.Get(1043541774);
                    break;
                case StatusCode.Status28:
                    jslog = StringTable.Get(1043541807);
                    break;
                case StatusCode.Status29:
                    jslog = StringTable.Get(1043540209);
                    break;
                case StatusCode.Status30:
                    jslog = StringTable.Get(1043540200);
                    break;
                case StatusCode.Status31:
                    jslog = StringTable.Get(1043540126);
                    break;
                case StatusCode.Status33:
                    jslog = StringTable.Get(1043540144);
                    break;
                case StatusCode.Status32:
                    jslog = StringTable.Get(1043540051);
                    break;
                case StatusCode.Status35:
                    jslog = StringTable.Get(1043540045);
                    break;
                case StatusCode.Status34:
                    jslog = StringTable.Get(1043540094);
                    break;
                case StatusCode.Status36:
                    jslog = StringTable.Get(1043540072);
                    break;
                case StatusCode.Status37:
                    jslog = StringTable.Get(1043539973);
                    break;
                case StatusCode.Status38:
                    jslog = StringTable.Get(1043540025);
                    break;
                case StatusCode.Status39:
                    jslog = StringTable.Get(1043540015);
                    break;
                case StatusCode.Status40:
                    jslog = StringTable.Get(1043540445);
                    break;
            }
            // Field order is the same in every writer: id, kind text, procid and procname first,
            // then that writer's extras. Every method uses the same field keys, so entries of all
            // kinds share field names.
            ip_.AddField(StringTable.Get(1043513544), uuid_);
            ip_.AddField(StringTable.Get(1043540466), jslog);
            ip_.AddField(StringTable.Get(1043519226), procid);
            ip_.AddField(StringTable.Get(1043540477), procname);
            ip_.AddField(StringTable.Get(1043527328), host);
            ip_.AddField(StringTable.Get(1043516248), prog);

            // The same three-way SortOrder mapping appears in every writer; a value not listed
            // leaves order empty.
            switch (order_)
            {
                case SortOrder.Order0:
                    order = StringTable.Get(1043540371);
                    break;
                case SortOrder.Order1:
                    order = StringTable.Get(1043540382);
                    break;
                case SortOrder.Order2:
                    order = StringTable.Get(1043540361);
                    break;
            }
            ip_.AddField(StringTable.Get(1043540404), order);
            ip_.AddField(StringTable.Get(1043527881), objt);
            ip_.AddField(StringTable.Get(1043540386), objn);
            ip_.AddField(StringTable.Get(1043527082), oper);
            ip_.AddField(StringTable.Get(1043529480), desc);
            // tgl is stored as the DateTime itself, in addition to being folded into the id.
            ip_.AddField(StringTable.Get(1043527911), tgl);
            // The last two fields come from AppConfig at call time, not from arguments, so
            // changing those settings changes what later entries carry.
            ip_.AddField(StringTable.Get(1043540398), AppConfig.ContactText);
            ip_.AddField(StringTable.Get(1043540319), AppConfig.AddressText);
            // EndBatch comes before Execute. Execute returns a status code and the response text
            // through ret.
            ip_.EndBatch();
            int chk = ip_.Execute(out ret);
            // Any nonzero code counts as failure. The response is appended to the file log under a
            // fixed entry key, and this method throws nothing of its own here.
            if (chk != 0)
            {
                FileLogger.AppendLog(StringTable.Get(1043540303), ret);
            }
            return uuid_;
        }

        /// <summary>
        /// Same flow as WriteStatusEntry, but without the host and prog fields. Its kind text comes
        /// from ActionKind, and its id prefix and batch name are its own.
        /// </summary>
        public string WriteActionEntry(ActionKind act_, string procid, string procname, SortOrder order_, string objt, string objn, string oper, string desc, DateTime tgl)
        {
            // Same 100 ms pause as WriteStatusEntry, before the id is built.
            System.Threading.Thread.Sleep(100);
            // Shares the timestamp pattern and the removal strings with the other writers, so ids
            // of different kinds differ only in their prefix.
            string uuid_ = StringTable.Get(1043540351) + (tgl.ToString(StringTable.Get(1043541401)) + tgl.Millisecond.ToString()).Replace(StringTable.Get(1043521293), string.Empty).Replace(StringTable.Get(1043524367), string.Empty).Replace(StringTable.Get(1043520264), string.Empty);
            string ret = string.Empty;
            string jsact = string.Empty;
            string order = string.Empty;
            CommandBuilder ip_ = new CommandBuilder();
            // Builder without a connection, like the status and result writers; only the batch
            // name marks this as an action entry.
            ip_.StartNamedBatch(CommandBuilder.CommandKind.CONN_JSON, StringTable.Get(1043540324));

            // Twenty-one ActionKind cases; any other value leaves jsact empty. The text goes into
            // the same field key used for status and result text.
            switch (act_)
            {
                case ActionKind.PENYUSUNAN_PAKET_PERKULIAHAN:
                    jsact = StringTable.Get(1043540230);
                    break;
                case ActionKind.PENYUSUNAN_MATAKULIAH:
                    jsact = StringTable.Get(1043540275);
                    break;
                case ActionKind.PENYUSUNAN_DOSEN:
                    jsact = StringTable.Get(1043540280);
                    break;
                case ActionKind.PENYUSUNAN_RESOURCE:
                    jsact = StringTable.Get(1043540260);
                    break;
                case ActionKind.PEMAKAIAN_PAKET_PELATIHAN:
                    jsact = StringTable.Get(1043540695);
                    break;
                case ActionKind.EKSEKUSI_PAKET_PELATIHAN:
                    jsact = StringTable.Get(1043540672);
                    break;
                case ActionKind.EVAL_PAKET_PELATIHAN:
                    jsact = StringTable.Get(1043540684);
                    break;
                case ActionKind.STATUS_DAFTAR_NEW:
                    jsact = StringTable.Get(1043540728);
                    break;
                case ActionKind.STATUS_DAFTAR_EDIT:
                    jsact = StringTable.Get(1043540712);
                    break;
                case ActionKind.STATUS_DAFTAR_DELETE:
                    jsact = StringTable.Get(1043540611);
                    break;
                case ActionKind.HARGA_INFO:
                    jsact = StringTable.Get(1043540662);
                    break;
                case ActionKind.HARGA_EDITOR:
                    jsact = StringTable.Get(1043540642);
                    break;
                case ActionKind.SAVE_CSV_UMUM:
                    jsact = StringTable.Get(1043540653);
                    break;
                case ActionKind.SAVE_CSV_AKADEMIK:
                    jsact = StringTable.Get(1043540572);
                    break;
                case ActionKind.EXPORT_RTF:
                    jsact = StringTable.Get(1043540557);
                    break;
                case ActionKind.STATUS_DAFTAR24_NEW:
                    jsact = StringTable.Get(1043540607);
                    break;
                case ActionKind.STATUS_DAFTAR24_EDIT:
                    jsact = StringTable.Get(1043540591);
                    break;
                case ActionKind.STATUS_DAFTAR24_DELETE:
                    jsact = StringTable.Get(1043540506);
                    break;
                case ActionKind.JUMLAH_LOG_AKTIVITAS:
                    jsact = StringTable.Get(1043540493);
                    break;
                case ActionKind.HISTORI_SIMPAN_BERKAS:
                    jsact = StringTable.Get(1043540536);
                    break;
                case ActionKind.HISTORI_HAPUS_BERKAS:
                    jsact = StringTable.Get(1043540525);
                    break;
            }
            ip_.AddField(StringTable.Get(1043513544), uuid_);
            ip_.AddField(StringTable.Get(1043540466), jsact);
            ip_.AddField(StringTable.Get(1043519226), procid);
            ip_.AddField(StringTable.Get(1043540477), procname);

            switch (order_)
            {
                case SortOrder.Order0:
                    order = StringTable.Get(1043540371);
                    break;
                case SortOrder.Order1:
                    order = StringTable.Get(1043540382);
                    break;
                case SortOrder.Order2:
                    order = StringTable.Get(1043540361);
                    break;
            }
            // The order field follows procname directly here, because this writer has no host or
            // prog.
            ip_.AddField(StringTable.Get(1043540404), order);
            ip_.AddField(StringTable.Get(1043527881), objt);
            ip_.AddField(StringTable.Get(1043540386), objn);
            ip_.AddField(StringTable.Get(1043527082), oper);
            ip_.AddField(StringTable.Get(1043529480), desc);
            ip_.AddField(StringTable.Get(1043527911), tgl);
            ip_.AddField(StringTable.Get(1043540398), AppConfig.ContactText);
            ip_.AddField(StringTable.Get(1043540319), AppConfig.AddressText);
            ip_.EndBatch();
            // Failure handling matches the other writers: the response goes to the file log under
            // the same key, and the id is returned regardless.
            int chk = ip_.Execute(out ret);
            if (chk != 0)
            {
                FileLogger.AppendLog(StringTable.Get(1043540303), ret);
            }
            return uuid_;
        }

        /// <summary>
        /// Carries the most fields of the four: host, prog and detail on top of the common set.
        /// Apart from that and its own prefix and batch name, it follows WriteStatusEntry step by
        /// step.
        /// </summary>
        public string WriteResultEntry(ResultKind result_, string procid, string procname, string host, string prog, string detail, SortOrder order_, string objt, string objn, string oper, string desc, DateTime tgl)
        {
            System.Threading.Thread.Sleep(100);
            string uuid_ = StringTable.Get(1043540956) + (tgl.ToString(StringTable.Get(1043541401)) + tgl.Millisecond.ToString()).Replace(StringTable.Get(1043521293), string.Empty).Replace(StringTable.Get(1043524367), string.Empty).Replace(StringTable.Get(1043520264), string.Empty);
            string ret = string.Empty;
            string result = string.Empty;
            string order = string.Empty;
            CommandBuilder ip_ = new CommandBuilder();
            ip_.StartNamedBatch(CommandBuilder.CommandKind.CONN_JSON, StringTable.Get(1043540937));

            // Five ResultKind cases. Result3 uses the same lookup key as Status14, so those two
            // store identical text. Any other value leaves result empty.
            switch (result_)
            {
                case ResultKind.Result0:
                    result = StringTable.Get(1043513628);
                    break;
                case ResultKind.Result1:
                    result = StringTable.Get(1043540968);
                    break;
                case ResultKind.Result2:
                    result = StringTable.Get(1043540891);
                    break;
                case ResultKind.Result3:
                    result = StringTable.Get(1043541614);
                    break;
                case ResultKind.Result4:
                    result = StringTable.Get(1043540875);
                    break;
            }
            ip_.AddField(StringTable.Get(1043513544), uuid_);
            ip_.AddField(StringTable.Get(1043540466), result);
            ip_.AddField(StringTable.Get(1043519226), procid);
            ip_.AddField(StringTable.Get(1043540477), procname);
            ip_.AddField(StringTable.Get(1043527328), host);
            ip_.AddField(StringTable.Get(1043516248), prog);
            // Only this writer adds detail, placed between prog and the order field.
            ip_.AddField(StringTable.Get(1043513944), detail);

            switch (order_)
            {
                case SortOrder.Order0:
                    order = StringTable.Get(1043540371);
                    break;
                case SortOrder.Order1:
                    order = StringTable.Get(1043540382);
                    break;
                case SortOrder.Order2:
                    order = StringTable.Get(1043540361);
                    break;
            }
            ip_.AddField(StringTable.Get(1043540404), order);
            ip_.AddField(StringTable.Get(1043527881), objt);
            ip_.AddField(StringTable.Get(1043540386), objn);
            ip_.AddField(StringTable.Get(1043527082), oper);
            ip_.AddField(StringTable.Get(1043529480), desc);
            ip_.AddField(StringTable.Get(1043527911), tgl);
            ip_.AddField(StringTable.Get(1043540398), AppConfig.ContactText);
            ip_.AddField(StringTable.Get(1043540319), AppConfig.AddressText);
            ip_.EndBatch();
            int chk = ip_.Execute(out ret);
            if (chk != 0)
            {
                FileLogger.AppendLog(StringTable.Get(1043540303), ret);
            }
            return uuid_;
        }

        /// <summary>
        /// Differs from the other writers in two ways: it does not pause before building, and it is
        /// the only one that uses the stored connection. Its field set otherwise matches
        /// WriteActionEntry.
        /// </summary>
        public string WriteSystemEntry(SystemEventKind event_, string procid, string procname, SortOrder order_, string objt, string objn, string oper, string desc, DateTime tgl)
        {
            string uuid_ = StringTable.Get(1043540917) + (tgl.ToString(StringTable.Get(1043541401)) + tgl.Millisecond.ToString()).Replace(StringTable.Get(1043521293), string.Empty).Replace(StringTable.Get(1043524367), string.Empty).Replace(StringTable.Get(1043520264), string.Empty);
            string ret = string.Empty;
            string jsact = string.Empty;
            string order = string.Empty;
            // With a stored connection the builder is bound to it; otherwise it is created the
            // same way the other writers create theirs.
            CommandBuilder ip_ = null;
            if (conn_ != null)
            {
                ip_ = new CommandBuilder(conn_);
            }
            else
            {
                ip_ = new CommandBuilder();
            }
            ip_.StartNamedBatch(CommandBuilder.CommandKind.CONN_JSON, StringTable.Get(1043540898));

            // Twenty-five SystemEventKind cases, Event0 to Event24; any other value leaves jsact
            // empty.
            switch (event_)
            {
                case SystemEventKind.Event0:
                    jsact = StringTable.Get(1043540828);
                    break;
                case SystemEventKind.Event1:
                    jsact = StringTable.Get(1043540812);
                    break;
                case SystemEventKind.Event2:
                    jsact = StringTable.Get(1043540834);
                    break;
                case SystemEventKind.Event3:
                    jsact = StringTable.Get(1043540760);
                    break;
                case SystemEventKind.Event4:
                    jsact = StringTable.Get(1043540786);
                    break;
                case SystemEventKind.Event5:
                    jsact = StringTable.Get(1043540772);
                    break;
                case SystemEventKind.Event6:
                    jsact = StringTable.Get(1043387613);
                    break;
                case SystemEventKind.Event7:
                    jsact = StringTable.Get(1043387637);
                    break;
                case SystemEventKind.Event8:
                    jsact = StringTable.Get(1043387626);
                    break;
                case SystemEventKind.Event9:
                    jsact = StringTable.Get(1043387551);
                    break;
                case SystemEventKind.Event10:
                    jsact = StringTable.Get(1043387532);
                    break;
                case SystemEventKind.Event11:
                    jsact = StringTable.Get(1043387557);
                    break;
                case SystemEventKind.Event12:
                    jsact = StringTable.Get(1043387474);
                    break;
                case SystemEventKind.Event13:
                    jsact = StringTable.Get(1043387462);
                    break;
                case SystemEventKind.Event14:
                    jsact = StringTable.Get(1043387514);
                    break;
                case SystemEventKind.Event15:
                    jsact = StringTable.Get(1043387419);
                    break;
                case SystemEventKind.Event16:
                    jsact = StringTable.Get(1043387443);
                    break;
                case SystemEventKind.Event17:
                    jsact = StringTable.Get(1043387439);
                    break;
                case SystemEventKind.Event18:
                    jsact = StringTable.Get(1043387850);
                    break;
                case SystemEventKind.Event19:
                    jsact = StringTable.Get(1043387875);
                    break;
                case SystemEventKind.Event20:
                    jsact = StringTable.Get(1043387796);
                    break;
                case SystemEventKind.Event21:
                    jsact = StringTable.Get(1043387790);
                    break;
                case SystemEventKind.Event22:
                    jsact = StringTable.Get(1043387815);
                    break;
                case SystemEventKind.Event23:
                    jsact = StringTable.Get(1043387717);
                    break;
                case SystemEventKind.Event24:
                    jsact = StringTable.Get(1043387757);
                    break;
            }
            ip_.AddField(StringTable.Get(1043513544), uuid_);
            ip_.AddField(StringTable.Get(1043540466), jsact);
            ip_.AddField(StringTable.Get(1043519226), procid);
            ip_.AddField(StringTable.Get(1043540477), procname);

            switch (order_)
            {
                case SortOrder.Order0:
                    order = StringTable.Get(1043540371);
                    break;
                case SortOrder.Order1:
                    order = StringTable.Get(1043540382);
                    break;
                case SortOrder.Order2:
                    order = StringTable.Get(1043540361);
                    break;
            }
            ip_.AddField(StringTable.Get(1043540404), order);
            ip_.AddField(StringTable.Get(1043527881), objt);
            ip_.AddField(StringTable.Get(1043540386), objn);
            ip_.AddField(StringTable.Get(1043527082), oper);
            ip_.AddField(StringTable.Get(1043529480), desc);
            ip_.AddField(StringTable.Get(1043527911), tgl);
            ip_.AddField(StringTable.Get(1043540398), AppConfig.ContactText);
            ip_.AddField(StringTable.Get(1043540319), AppConfig.AddressText);
            ip_.EndBatch();
            // On a nonzero code the response is logged and the id is still returned, as in the
            // other writers.
            int chk = ip_.Execute(out ret);
            if (chk != 0)
            {
                FileLogger.AppendLog(StringTable.Get(1043540303), ret);
            }
            return uuid_;
        }
    }
}
