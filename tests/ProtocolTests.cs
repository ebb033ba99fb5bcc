/*
 * Builds validation protocols in memory, saves each one with SaveToFile into a fresh temporary
 * folder, and checks the written XML by reading it back as Windows-1251 and querying it with
 * XPath. Every test that saves goes through the Save helper, which also rebuilds the shared
 * namespace manager for the document it returns. NewProtocol supplies the form code and namespace
 * that every test relies on. The tests cover the file name and encoding, the order and pruning of
 * nested blocks, how error lines pair with paths, duplicate module names, and module timing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Protocol;
using Xunit;

namespace Protocol.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// Must equal the ProtocolNamespace set in NewProtocol, because XPath binds the prefix d to
        /// it to find the root element.
        /// </summary>
        const string Ns = "http://пф.рф/УПП/2017-01-01";
        /// <summary>
        /// Replaced on every Save call with the name table of that document, so it is valid only
        /// after Save and only for the document Save returned.
        /// </summary>
        XmlNamespaceManager _ns;

        // Saves the protocol into a new folder (given with or without a trailing separator) and
        // reads back the one file it leaves there.
        XmlDocument Save(ValidateProtocol protocol, string separator, out string fileName, out string text)
        {
            // A GUID-named folder keeps runs apart, so the only file in it is the one SaveToFile
            // wrote.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            protocol.SaveToFile(folder + separator);
            // Fails the test if the save wrote no file or more than one.
            string path = Assert.Single(Directory.GetFiles(folder));
            fileName = Path.GetFileName(path);
            text = Encoding.GetEncoding(1251).GetString(File.ReadAllBytes(path));
            // The text is already in memory, so the folder can be deleted before parsing.
            Directory.Delete(folder, true);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            _ns = new XmlNamespaceManager(doc.NameTable);
            _ns.AddNamespace("d", Ns);
            _ns.AddNamespace("АФ", "http://пф.рф/АФ");
            _ns.AddNamespace("УПП", "http://пф.рф/АФ/УПП/типы");
            return doc;
        }

        static ValidateProtocol NewProtocol()
        {
            ValidateProtocol protocol = new ValidateProtocol();
            protocol.CodeForm = "СЗВ-М";
            protocol.ProtocolNamespace = Ns;
            return protocol;
        }

        /// <summary>
        /// Runs once without and once with a trailing separator, to check that SaveToFile builds
        /// the same path either way.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("/")]
        public void SaveToFile_WritesOneWindows1251FileNamedByDateAndGuid(string separator)
        {
            ValidateProtocol protocol = NewProtocol();
            protocol.AddFile("a.xml");
            protocol.AddFile("b.xml");

            XmlDocument doc = Save(protocol, separator, out string fileName, out string text);

            // Expects a fixed prefix, today's date as yyyyMMdd, and a 36-character lowercase GUID
            // before the .XML extension. Group 1 captures that GUID.
            Match name = Regex.Match(fileName, "^ПФР_УПП_" + DateTime.Today.ToString("yyyyMMdd") + "_([0-9a-f-]{36})\\.XML$");
            Assert.True(name.Success, fileName);
            Assert.StartsWith("<?xml version=\"1.0\" encoding=\"windows-1251\"?><ЭДПФР", text);
            // The GUID in the file name must match the GUID element in the service information.
            Assert.Equal(name.Groups[1].Value, doc.SelectSingleNode("/d:ЭДПФР/d:СлужебнаяИнформация/АФ:GUID", _ns).InnerText);
            XmlElement document = (XmlElement)doc.SelectSingleNode("/d:ЭДПФР/d:УПП/УПП:ПроверяемыйДокумент", _ns);
            Assert.Equal("СЗВ-М", document.GetAttribute("КодФормы"));
            // Files should appear in the order they were added, so a.xml comes before b.xml.
            XmlNodeList files = document.SelectNodes("УПП:Файл", _ns);
            Assert.Equal(2, files.Count);
            Assert.Equal("a.xml", ((XmlElement)files[0]).GetAttribute("ИмяФайла"));
            Assert.Equal("b.xml", ((XmlElement)files[1]).GetAttribute("ИмяФайла"));
        }

        [Fact]
        public void SaveToFile_WritesNestedBlocksFirstLeavesEmptyOutAndPairsErrorsWithPaths()
        {
            ValidateResults block = new ValidateResults("Внешний");
            block.AddResult(new ValidateResult("1", "С ошибками", ValidationResultTypes.ERROR, "12;40", "/A/B;/A/C"));
            block.AddResult(new ValidateResult("2", "Без ошибок", ValidationResultTypes.NOERRORS, "", ""));
            ValidateResults nested = new ValidateResults("Вложенный");
            nested.AddResult(new ValidateResult("3", "Вложенная", ValidationResultTypes.ALERT, "", ""));
            block.AddResults(nested);
            block.AddResults(new ValidateResults("Пустой"));
            ValidateFile file = new ValidateFile("a.xml");
            file.AddResult(block);
            file.AddResult(new ValidateResults("Пустой верхний"));
            ValidateModule module = new ValidateModule("М");
            module.AddFile(file);
            ValidateProtocol protocol = NewProtocol();
            protocol.AddModule(module);

            XmlDocument doc = Save(protocol, "", out _, out _);

            XmlNode result = doc.SelectSingleNode("//УПП:ПроверкаФайлов/УПП:Файл/УПП:Результат", _ns);
            // Only the outer block remains. The top-level block with no results is left out of the
            // output.
            XmlElement outer = (XmlElement)Assert.Single(result.ChildNodes.Cast<XmlNode>());
            Assert.Equal("Внешний", outer.GetAttribute("Название"));
            // The nested block is written before the block's own checks, even though it was added
            // after them. The empty nested block is dropped.
            Assert.Equal(new[] { "УПП:БлокПроверок", "УПП:Проверка", "УПП:Проверка" }, outer.ChildNodes.Cast<XmlNode>().Select(n => n.Name));
            Assert.Equal("Вложенный", ((XmlElement)outer.FirstChild).GetAttribute("Название"));
            XmlNodeList errors = outer.SelectNodes("УПП:Проверка[@ID='1']/УПП:Ошибки/УПП:Ошибка", _ns);
            Assert.Equal(2, errors.Count);
            // The error lines "12;40" and the paths "/A/B;/A/C" are split on ';' and paired by
            // index. Each line is written next to its path, so "12" and "/A/B" give "12/A/B".
            Assert.Equal("12/A/B", errors[0].InnerText);
            Assert.Equal("40/A/C", errors[1].InnerText);
            // A NOERRORS result has no error lines, so it gets no Ошибки element.
            Assert.Null(outer.SelectSingleNode("УПП:Проверка[@ID='2']/УПП:Ошибки", _ns));

            // A save that fails part way, here on fewer paths than error lines, leaves no file.
            block.AddResult(new ValidateResult("4", "Без пути", ValidationResultTypes.ERROR, "7;8", "/A"));
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Two error lines, "7;8", but only one path, "/A", so pairing line index 1 goes past
            // the end of the paths.
            Assert.Throws<IndexOutOfRangeException>(() => protocol.SaveToFile(folder));
            // The failed save must not leave a partial file behind.
            Assert.Empty(Directory.GetFiles(folder));
            Directory.Delete(folder);
        }

        [Fact]
        public void AddModule_RefusesAnotherModuleWithTheSameName()
        {
            ValidateProtocol protocol = NewProtocol();
            protocol.AddModule(new ValidateModule("М"));

            // Modules are matched by name, so a different instance with the same name still counts
            // as existing.
            Assert.True(protocol.ExistsModule(new ValidateModule("М")));
            Assert.False(protocol.ExistsModule(new ValidateModule("Н")));
            Assert.Throws<ArgumentException>(() => protocol.AddModule(new ValidateModule("М")));
        }

        [Fact]
        public void SaveToFile_TakesModuleTimesFromFirstAndLastFile()
        {
            ValidateModule module = new ValidateModule("М");
            // Three files, each starting on the hour and ending at 30:05 past the hour.
            foreach (int hour in new[] { 9, 10, 11 })
            {
                ValidateFile file = new ValidateFile("f" + hour);
                file.DateBegin = new DateTime(2024, 1, 31, hour, 0, 0);
                file.DateEnd = new DateTime(2024, 1, 31, hour, 30, 5);
                module.AddFile(file);
            }
            ValidateProtocol protocol = NewProtocol();
            protocol.AddModule(module);
            protocol.AddModule(new ValidateModule("Без файлов"));

            XmlDocument doc = Save(protocol, "", out _, out _);

            XmlNodeList modules = doc.SelectNodes("//УПП:ПроверочныйМодуль", _ns);
            // The module's start time comes from the first file's DateBegin (09:00:00). Its end
            // time comes from the last file's DateEnd (11:30:05).
            Assert.Equal("2024-01-31T09:00:00", ((XmlElement)modules[0]).GetAttribute("ДатаВремяНачала"));
            Assert.Equal("2024-01-31T11:30:05", ((XmlElement)modules[0]).GetAttribute("ДатаВремяОкончания"));
            // A module with no files gets the default DateTime for both its start and end
            // attributes.
            Assert.Equal("0001-01-01T00:00:00", ((XmlElement)modules[1]).GetAttribute("ДатаВремяНачала"));
            Assert.Equal("0001-01-01T00:00:00", ((XmlElement)modules[1]).GetAttribute("ДатаВремяОкончания"));
        }
    }
}
