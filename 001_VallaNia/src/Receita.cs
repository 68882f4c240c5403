/*
 * Recipe for one stadium, a settable data holder; Modelo3D reads only Modelo3d from it when
 * deciding whether to replace the generated stadium.
 */
namespace VallaNia;

/// <summary>
/// O que fazer com um estádio: o arquivo do modelo 3D, a malha, a capacidade
/// e a configuração que o pacote manda aplicar.
/// </summary>
public sealed class Receita
{
    public string Nome { get; set; }                 // como aparece na tela
    /// <summary>
    /// A chave do estádio.
    /// </summary>
    public string Chave { get; set; }
    public int? CapacidadeReal { get; set; }          // quando o que a temporada diz é errado
    public Filtro Filtro { get; set; }
    /// <summary>
    /// Blank means no 3D model; otherwise Modelo3D loads estadios3d/Modelo3d.bundle and, if
    /// present, Modelo3d_lightmaps.json.
    /// </summary>
    public string Modelo3d { get; set; }             // arquivo que vai em estadios3d, sem .bundle
    public string Malha { get; set; }                // qual malha do estádio vai no lugar da do .model lógico
    public int? MalhaVersao { get; set; }
    public MalhaOpcoes MalhaOpcoes { get; set; }     // ver MalhaOpcoes.cs
    public ConfigEstadio Config { get; set; }        // o que o pacote manda mudar no arquivo do estádio; ver ConfigEstadio.cs
}
