/*
 * Per-recipe options for a custom mesh stadium, filled from the recipe's "MalhaOpcoes" object.
 * Every option is nullable: an absent value keeps the default that Malha applies, so a recipe only
 * names what it changes.
 */
namespace VallaNia;

/// <summary>Opções da malha de uma receita. Nulo = o padrão da Malha.</summary>
public sealed class MalhaOpcoes
{
    /// <summary>false = esta malha não tem recorte de câmera, mesmo com RecorteDeCamera ligado.</summary>
    public bool? Recorte { get; set; }
    /// <summary>false = as tribunas do jogo ficam; padrão: somem (a malha traz as suas).</summary>
    public bool? EsconderTribunas { get; set; }
    /// <summary>true = a torcida do jogo some; padrão: fica.</summary>
    public bool? EsconderTorcida { get; set; }
    /// <summary>true = o entorno inteiro do jogo (PitchSurrounds) some; padrão: some só o que
    /// cai dentro da caixa da malha.</summary>
    public bool? EsconderEntorno { get; set; }
}
