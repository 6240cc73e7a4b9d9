using System;
using System.Data;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace obvimex.Utils
{
    /// <summary>
    /// Turns JSON shaped as an object of named arrays of flat objects into a DataSet, one table for
    /// each array name.
    /// </summary>
    public class ZALVATECJsonDataset
    {
        private string _jsonreceived = string.Empty;
        private int jsonlevel;
        private int jsontype;
        private DataSet dataset;
        private List<string> dfieldname;
        private List<int> _cs;
        private Dictionary<string, object> _listvalue;
        private string _tabelname = string.Empty;
        private string _fieldname = string.Empty;

        public ZALVATECJsonDataset(string Json)
        {
            _jsonreceived = Json;
            dataset = new DataSet();
            jsonlevel = 0;
            jsontype = 0;
        }

        public DataSet ToDataset()
        {
            
            StringReader strrdr = new StringReader(_jsonreceived);
            JsonTextReader jrdr = new JsonTextReader(strrdr);
            // Reads JSON numbers as decimals so they fit the decimal columns made for Integer and
            // Float tokens.
            jrdr.FloatParseHandling = FloatParseHandling.Decimal;
            while(jrdr.Read()){
                if(jrdr.Value != null){
                    job_dataset_build_header(jrdr);
                    job_dataset_build_detail(jrdr);
                }else{
                    // jsonlevel counts open arrays and jsontype counts open objects; together they
                    // tell apart the table name (0,1) and row fields (1,2).
                    if (jrdr.TokenType == JsonToken.StartArray) jsonlevel++;
                    if (jrdr.TokenType == JsonToken.StartObject) jsontype++;
                    if (jrdr.TokenType == JsonToken.EndArray) jsonlevel--;
                    if (jrdr.TokenType == JsonToken.EndObject)
                    {
                        // Each EndObject finishes a row; the outer object's end hits an empty
                        // dictionary and adds nothing.
                        job_dataset_assign_row();
                        jsontype--;
                    }
                }
            }
            return dataset;
        }

        private void job_dataset_build_header(JsonTextReader jrdr)
        {
            if (jsonlevel == 0 && jsontype == 1)
            {
                dfieldname = new List<string>();
                _cs = new List<int>();
                _listvalue = new Dictionary<string, object>();
                // A property name at the top level becomes the table name; tables with the same
                // name would clash when added.
                _tabelname = jrdr.Value.ToString();
                _fieldname = string.Empty;
                DataTable dt = new DataTable(_tabelname);
                dataset.Tables.Add(dt);
            }
        }

        private void job_dataset_build_detail(JsonTextReader jrdr)
        {
            if (jsonlevel == 1 && jsontype == 2)
            {
                DataTable dt = dataset.Tables[_tabelname];
                
                if(jrdr.TokenType == JsonToken.PropertyName){
                    _fieldname = jrdr.Value.ToString();
                }
               
                if (jrdr.TokenType == JsonToken.String)
                {
                    // The first value decides a column's type; later rows with a different kind of
                    // value may not convert.
                    if (!(job_dataset_more_column(dt, _fieldname)))
                        dt.Columns.Add(_fieldname, typeof(string));
                    // A repeated key inside one row throws, since Dictionary.Add refuses duplicate
                    // keys.
                    _listvalue.Add(_fieldname, jrdr.Value);
                }else if(jrdr.TokenType == JsonToken.Integer || jrdr.TokenType == JsonToken.Float){
                    if (!(job_dataset_more_column(dt, _fieldname)))
                        dt.Columns.Add(_fieldname, typeof(decimal));
                    _listvalue.Add(_fieldname, jrdr.Value);
                }else if (jrdr.TokenType == JsonToken.Date)
                {
                    if (!(job_dataset_more_column(dt, _fieldname)))
                        dt.Columns.Add(_fieldname, typeof(DateTime));
                    _listvalue.Add(_fieldname, jrdr.Value);
                }else if(jrdr.TokenType == JsonToken.Boolean){
                    if (!(job_dataset_more_column(dt, _fieldname)))
                        dt.Columns.Add(_fieldname, typeof(bool));
                    _listvalue.Add(_fieldname, jrdr.Value);
                }else if (jrdr.TokenType == JsonToken.Null)
                {
                    if (!(job_dataset_more_column(dt, _fieldname)))
                        dt.Columns.Add(_fieldname, typeof(string));
                    _listvalue.Add(_fieldname, jrdr.Value);
                }
            }
        }
        private void job_dataset_assign_row()
        {
            DataTable dt = dataset.Tables[_tabelname];
            if ( _listvalue != null && _listvalue.Count > 0 )
            {
                DataRow dr = dt.NewRow();
                
                foreach (KeyValuePair<string, object> pair in _listvalue)
                {
                    dr[pair.Key.ToString()] = pair.Value;
                }

                dt.Rows.Add(dr);
            }
            _listvalue = new Dictionary<string, object>();
        }
        private bool job_dataset_more_column(DataTable dt, string _fieldname)
        {
            bool _ret = false;

                foreach(DataColumn dc in dt.Columns){
                    if (dc.ColumnName.Equals(_fieldname))
                    {
                        _ret = true;
                        break;
                    }
                }

            return _ret;

        }
    }
}
