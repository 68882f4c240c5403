/*
 * dotnet run --project host -- <game folder> [<script>]: starts the game folder with the
 * plug-ins installed, then runs the script's commands (or standard input's) one per line.
 */
using Host;

if (args.Length < 1)
{
    Console.Error.WriteLine("uso: Host <pasta do jogo> [<roteiro>]");
    return 2;
}
var h = Hospedeiro.Iniciar(args[0]);
var linhas = args.Length > 1 ? File.ReadLines(args[1]) : ReadStdin();
foreach (var linha in linhas)
{
    if (linha.Trim() == "quit") break;
    try { h.Executar(linha); }
    catch (Exception e) { Console.Error.WriteLine($"erro em '{linha}': {e.Message}"); }
}
h.Executar("quit");
return 0;

static IEnumerable<string> ReadStdin()
{
    string? l;
    while ((l = Console.ReadLine()) != null) yield return l;
}
