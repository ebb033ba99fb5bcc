/*
 * Builds an in-memory validation protocol and writes it out as one XML file. A ValidateProtocol
 * holds the names of the checked files and a set of ValidateModule objects keyed by name. Each
 * module lists ValidateFile entries, each file holds a tree of ValidateResults blocks, and each
 * block holds nested blocks and ValidateResult checks. Callers fill this tree through the Add
 * methods, set CodeForm and ProtocolNamespace, and then call SaveToFile, which walks the tree and
 * emits matching nested elements.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Protocol
{
    /// <summary>
    /// A named block of checks: it holds its own ValidateResult entries plus nested blocks, so
    /// blocks form a tree of any depth that WriteResults writes recursively.
    /// </summary>
    public class ValidateResults
    {
        String _name;
        List<ValidateResults> _valResults;
        List<ValidateResult> _results;
        public ValidateResults(String name)
        {
            this._name = name;
            _results = new List<ValidateResult>();
            _valResults = new List<ValidateResults>();
        }
        public void AddResult(ValidateResult result)
        {
            _results.Add(result);
        }
        public void AddResults(ValidateResults results)
        {
            _valResults.Add(results);
        }
        public String Name
        {
            get { return _name; }
        }
        public List<ValidateResult> Results
        {
            get { return _results; }
        }
        public List<ValidateResults> ValResults
        {
            get { return _valResults; }
        }
    }

    /// <summary>
    /// Three status strings; ValidateResult.Status is written exactly as given, and no code here
    /// checks it against these constants.
    /// </summary>
    public class ValidationResultTypes
    {
        public const string NOERRORS = "БЕЗ ОШИБОК";
        public const string ALERT = "ПРЕДУПРЕЖДЕНИЕ";
        public const string ERROR = "ОШИБКА";
    }

    public class ValidateModule
    {
        String _name;
        List<ValidateFile> _files;
        public ValidateModule(String name)
        {
            this._name = name;
            _files = new List<ValidateFile>();
        }
        public void AddFile(ValidateFile file)
        {
            _files.Add(file);
        }
        public String Name
        {
            get { return _name; }
        }
        public List<ValidateFile> Files
        {
            get { return _files; }
        }
        /// <summary>
        /// The module's span is the first file's start and the last file's end, so it is right only
        /// when files are added in time order. A module with no files reports DateTime.MinValue,
        /// which SaveToFile writes as 0001-01-01T00:00:00.
        /// </summary>
        public DateTime DateBegin
        {
            get { return (_files != null && _files.Count != 0) ? _files[0].DateBegin : DateTime.MinValue; }
        }
        public DateTime DateEnd
        {
            get { return (_files != null && _files.Count != 0) ? _files[_files.Count - 1].DateEnd : DateTime.MinValue; }
        }
    }
    public class ValidateProtocol
    {
        List<String> _files;
        Dictionary<String, ValidateModule> _modules;
        /// <summary>
        /// _codeForm and _uppNs are read only by SaveToFile, so CodeForm and ProtocolNamespace must
        /// be set before it is called.
        /// </summary>
        private string _codeForm;
        private string _version;
        private string _uppNs;

        public ValidateProtocol()
        {
            _files = new List<String>();
            _modules = new Dictionary<String, ValidateModule>();
        }
        public void AddFile(String file)
        {
            _files.Add(file);
        }
        public void AddModule(ValidateModule module)
        {
            // Dictionary.Add throws ArgumentException when a second module has the same Name;
            // ExistsModule lets a caller check for this first.
            _modules.Add(module.Name, module);
        }
        public void SaveToFile(String fPath)
        {
            // The same GUID goes into the file name and into the service section, which ties the
            // file to its content. The name is the prefix, the yyyyMMdd date, an underscore, the
            // 36-character GUID and .XML.
            String guid = System.Guid.NewGuid().ToString();
            String fname = "ПФР_УПП_" + System.DateTime.Today.ToString("yyyyMMdd") + "_" + guid + ".XML";
            // A separator is added only when fPath lacks one, so both "C:\out" and "C:\out\" give
            // the same full path. Windows-1251 is used so the Cyrillic names and values are
            // written as single bytes; on .NET its code page comes from CodePagesEncodingProvider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            String fullName = System.IO.Path.Combine(fPath, fname);
            XmlTextWriter xWrite = new XmlTextWriter(fullName, Encoding.GetEncoding(1251));

            try
            {
                xWrite.WriteStartDocument();

                xWrite.WriteStartElement("ЭДПФР");
                // Declares the default namespace from ProtocolNamespace and the two prefixes used
                // by the element names written below.
                xWrite.WriteAttributeString("xmlns", "", null, _uppNs);
                xWrite.WriteAttributeString("xmlns", "АФ", null, "http://пф.рф/АФ");
                xWrite.WriteAttributeString("xmlns", "УПП", null, "http://пф.рф/АФ/УПП/типы");

                xWrite.WriteStartElement("УПП");

                xWrite.WriteStartElement("УПП:ПроверяемыйДокумент");
                xWrite.WriteAttributeString("КодФормы", _codeForm);

                // Запись имен проверенных файлов
                foreach (var fName in _files)
                {
                    xWrite.WriteStartElement("УПП:Файл");
                    xWrite.WriteAttributeString("ИмяФайла", fName);
                    xWrite.WriteEndElement();
                }

                // Closes the checked-document element; the module elements that follow are its
                // siblings inside the outer section.
                xWrite.WriteEndElement();

                // Запись проверок
                foreach (var m in Modules.Keys)
                {
                    ValidateModule vm = Modules[m];

                    xWrite.WriteStartElement("УПП:ПроверочныйМодуль");
                    xWrite.WriteAttributeString("Наименование", vm.Name);
                    // Times are local and 24-hour, with no zone offset; for example, 14:05 in the
                    // afternoon gives T14:05:00.
                    xWrite.WriteAttributeString("ДатаВремяНачала", vm.DateBegin.ToString("yyyy-MM-ddTHH:mm:ss"));
                    xWrite.WriteAttributeString("ДатаВремяОкончания", vm.DateEnd.ToString("yyyy-MM-ddTHH:mm:ss"));
                    xWrite.WriteStartElement("УПП:ПроверкаФайлов");
                    foreach (ValidateFile fm in vm.Files)
                    {
                        xWrite.WriteStartElement("УПП:Файл");
                        xWrite.WriteAttributeString("ИмяФайла", fm.Name);
                        xWrite.WriteStartElement("УПП:Результат");

                        // Empty blocks are dropped inside WriteResults, so a file without findings
                        // still gets an empty result element.
                        foreach (ValidateResults vr in fm.Results)
                        {
                            WriteResults(xWrite, vr);
                        }

                        // Closes the result element first, then the file element.
                        xWrite.WriteEndElement();
                        xWrite.WriteEndElement();
                    }
                    xWrite.WriteEndElement();
                    xWrite.WriteEndElement();
                }
                // Closes the section opened right after the root; the root itself is closed only
                // after the service data is written.
                xWrite.WriteEndElement();

                // Запись служебной информации
                xWrite.WriteStartElement("СлужебнаяИнформация");
                xWrite.WriteElementString("АФ:GUID", guid);
                xWrite.WriteElementString("АФ:ДатаВремя", System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                xWrite.WriteEndElement();

                xWrite.WriteEndElement();

                xWrite.Flush();
                xWrite.Close();
            }
            catch
            {
                // A save that fails part way closes the file and removes it, so no truncated
                // protocol is left in the folder.
                xWrite.Close();
                System.IO.File.Delete(fullName);
                throw;
            }
        }
        /// <summary>
        /// Writes one block and then, recursively, its nested blocks before its own checks. A block
        /// with neither checks nor nested blocks is skipped. A block whose nested blocks are all
        /// empty is still written, as an empty element.
        /// </summary>
        static void WriteResults(XmlTextWriter wr, ValidateResults results)
        {
            if (results.Results.Count == 0 && results.ValResults.Count == 0)
                return;
            wr.WriteStartElement("УПП:БлокПроверок");
            wr.WriteAttributeString("Название", results.Name);
            foreach (var r in results.ValResults)
                WriteResults(wr, r);
            foreach (var r in results.Results)
            {
                wr.WriteStartElement("УПП:Проверка");
                wr.WriteAttributeString("ID", r.ID);
                wr.WriteElementString("УПП:ОписаниеПроверки", r.Description);
                wr.WriteElementString("УПП:КодРезультата", r.Status);
                // An empty ReturnInformation means no errors element is written for this check.
                if (r.ReturnInformation != "")
                {
                    wr.WriteStartElement("УПП:Ошибки");
                    // Errors and node paths are paired by position after splitting on ';'. For
                    // example, "bad date;bad sum" with "/a/b;/a/c" gives two error entries, each
                    // with its own path. NodePath needs at least as many segments as
                    // ReturnInformation; otherwise indexing nodes throws IndexOutOfRangeException,
                    // and SaveToFile then deletes the partial file.
                    String[] errors = r.ReturnInformation.Split(';');
                    String[] nodes = r.NodePath.Split(';');
                    for (int i = 0; i < errors.Length; i++)
                    {
                        wr.WriteStartElement("УПП:Ошибка");
                        wr.WriteElementString("УПП:Строка", errors[i]);
                        wr.WriteElementString("УПП:ПутьДоЭлемента", nodes[i]);
                        wr.WriteEndElement();
                    }
                    wr.WriteEndElement();
                }
                wr.WriteEndElement();
            }
            wr.WriteEndElement();
        }

        public bool ExistsModule(ValidateModule module)
        {
            return _modules.ContainsKey(module.Name);
        }
        public List<String> Files
        {
            get { return _files; }
        }
        public Dictionary<String, ValidateModule> Modules
        {
            get { return _modules; }
        }
        public string CodeForm
        {
            set { _codeForm = value; }
        }
        public string Version
        {
            set { _version = value; }
        }
        public string ProtocolNamespace
        {
            set { _uppNs = value; }
        }
    }
    /// <summary>
    /// Record of one check. ReturnInformation and NodePath are ';'-separated lists that
    /// WriteResults reads in parallel.
    /// </summary>
    public class ValidateResult
    {
        String _id, _description, _status, _retInfo, _path;
        public ValidateResult(String id, String description, String status, String retInfo, String nodePath)
        {
            this._id = id;
            this._description = description;
            this._status = status;
            this._retInfo = retInfo;
            this._path = nodePath;
        }
        public String ID
        {
            get { return _id; }
        }
        public String Description
        {
            get { return _description; }
        }
        public String Status
        {
            get { return _status; }
        }
        public String ReturnInformation
        {
            get { return _retInfo; }
        }
        public String NodePath
        {
            get { return _path; }
        }
    }
    /// <summary>
    /// One checked file inside a module. Its start and end times stay DateTime.MinValue until set,
    /// and ValidateModule reads them to compute its own span.
    /// </summary>
    public class ValidateFile
    {
        String _name;
        List<ValidateResults> _results;
        DateTime _dateBegin, _dateEnd;

        public ValidateFile(String name)
        {
            _name = name;
            _results = new List<ValidateResults>();
        }
        public void AddResult(ValidateResults result)
        {
            _results.Add(result);
        }
        public String Name
        {
            get { return _name; }
        }
        public List<ValidateResults> Results
        {
            get { return _results; }
        }
        public DateTime DateBegin
        {
            get { return _dateBegin; }
            set { _dateBegin = value; }
        }
        public DateTime DateEnd
        {
            get { return _dateEnd; }
            set { _dateEnd = value; }
        }
    }
}
