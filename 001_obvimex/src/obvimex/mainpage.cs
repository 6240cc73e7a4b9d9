using System;
using System.Net.NetworkInformation;
using System.Data;
using obvimex.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace obvimex
{
    public class mainpage
    {
        public mainpage() {
            
        }

        /// <summary>
        /// Reads the action, data and token from postdata; getdata is never used. An empty action
        /// gives an empty string.
        /// </summary>
        public string runpage(string getdata, string postdata)
        {
            AppConfig.RunPrimary();
            string _ret = string.Empty;

            ValueConverter.Load(postdata);
            string _act = ValueConverter.GetValueByKey(PUBCON.KEY_ACTION);
            string _data = ValueConverter.GetValueByKey(PUBCON.KEY_DATA);
            string _token = ValueConverter.GetValueByKey(PUBCON.KEY_TOKEN);

            if (_act.Trim().Equals(string.Empty))
            {
                return _ret;
            }
            // The result comes from CacheKey.Format for the given action, data and token.
            CacheKey _l = new CacheKey(_act, _data, _token);
            _ret = _l.Format();
            return _ret;
        }

        public string runpage(string act, string data, string token)
        {
            AppConfig.RunPrimary();
            string _ret = string.Empty;
            
            if (act.Trim().Equals(string.Empty))
            {
                return _ret;
            }
            CacheKey _l = new CacheKey(act, data, token);
            _ret = _l.Format();
            return _ret;
        }

        public string token(string token)
        {
            AppConfig.RunPrimary();
            DynamicInvoker _djbh = new DynamicInvoker();
            // The token is passed through EncodeBytes with the application key before the check.
            string _processguid = _djbh.FormatBytes(token, AppConfig.KeyBytes, 256, false);
            return _checktoken(_processguid);
        }

        private string _checktoken(string _processguid)
        {
            // Builds a header table with the resolved label and a data table with three fixed
            // rows, then serialises the DataSet to JSON.
            DataSet _resultDS = new DataSet(PUBCON.SELECT_OPERATION_RESULT_PARENT);
            DataTable _resultDT = new DataTable(PUBCON.SELECT_OPERATION_RESULT_HEADER);
            _resultDT.Columns.Add(PUBCON.SELECT_OPERATION_RESULT_HEADER);

            
            DataRow _resultRow = _resultDT.NewRow();
            _resultRow[PUBCON.SELECT_OPERATION_RESULT_HEADER] = StringResolver.ResolveLabel(_processguid);
            _resultDT.Rows.Add(_resultRow);

            _resultDS.Tables.Add(_resultDT);

            _resultDT = new DataTable(PUBCON.SELECT_OPERATION_RESULT_DATA);
            _resultDT.Columns.Add(PUBCON.SELECT_OPERATION_RESULT_VALUE);
            _resultRow = _resultDT.NewRow();
            _resultRow[PUBCON.SELECT_OPERATION_RESULT_VALUE] = "jsenan jpaseh kentang habis";
            _resultDT.Rows.Add(_resultRow);

            _resultRow = _resultDT.NewRow();
            _resultRow[PUBCON.SELECT_OPERATION_RESULT_VALUE] = "2";
            _resultDT.Rows.Add(_resultRow);

            _resultRow = _resultDT.NewRow();
            _resultRow[PUBCON.SELECT_OPERATION_RESULT_VALUE] = "3";
            _resultDT.Rows.Add(_resultRow);

            _resultDS.Tables.Add(_resultDT);



            string _ret = JsonConvert.SerializeObject(_resultDS);

            DynamicInvoker _djb = new DynamicInvoker();
            // The JSON is transformed with the same key and 256 setting before it is returned.
            _ret = _djb.ConvertBytes(_ret, AppConfig.KeyBytes, 256, false);
            return _ret;
        }

    }
}
