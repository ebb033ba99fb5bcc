using System;
using System.Collections.Generic;
using System.IO;
using Protocol;

// Builds a protocol with two checked files and one module, saves it into the folder given as the
// first argument and prints the full path of the file written.
ValidateProtocol protocol = new ValidateProtocol();
protocol.CodeForm = "СЗВ-М";
protocol.ProtocolNamespace = "http://пф.рф/УПП/2017-01-01";
protocol.AddFile("PFR-700-Y-2024-ORG-001.XML");
protocol.AddFile("PFR-700-Y-2024-ORG-002.XML");

ValidateModule module = new ValidateModule("Контроль формата");
foreach (String name in protocol.Files)
{
    ValidateFile file = new ValidateFile(name);
    file.DateBegin = DateTime.Now;
    ValidateResults block = new ValidateResults("Проверка реквизитов");
    ValidateResults nested = new ValidateResults("Проверка СНИЛС");
    nested.AddResult(new ValidateResult("1", "Контрольная сумма СНИЛС", ValidationResultTypes.ERROR, "12;40", "/ЭДПФР/СЗВ-М/ЗЛ[1];/ЭДПФР/СЗВ-М/ЗЛ[2]"));
    block.AddResults(nested);
    block.AddResult(new ValidateResult("2", "Наличие ИНН", ValidationResultTypes.NOERRORS, "", ""));
    file.AddResult(block);
    file.DateEnd = DateTime.Now;
    module.AddFile(file);
}
protocol.AddModule(module);

String folder = args[0];
HashSet<String> before = new HashSet<String>(Directory.GetFiles(folder));
protocol.SaveToFile(folder);
foreach (String f in Directory.GetFiles(folder))
    if (!before.Contains(f))
        Console.WriteLine(Path.GetFullPath(f));
