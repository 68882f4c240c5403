/*
 * The recipe's "Config" object: what a recipe changes in the game's stadium. Plain data holders
 * with settable properties so System.Text.Json fills them from the recipe file. Aplicador writes
 * Stands, Stadium and Pitch into the match setup; Pintor paints with Stands and Dugouts; Pecas reads
 * the piece of each stand slot. A null property means "as the game has it".
 */
namespace VallaNia;

/// <summary>O que o pacote manda mudar no arquivo do estádio.</summary>
public sealed class ConfigEstadio
{
    public Arquibancadas Stands { get; set; }
    public Geral Stadium { get; set; }
    public Gramado Pitch { get; set; }
    public Bancos Dugouts { get; set; }
}

/// <summary>As arquibancadas: cores, escala, layout e cada tribuna.</summary>
public sealed class Arquibancadas
{
    public string SeatColor { get; set; }            // cor das cadeiras (RRGGBB[AA])
    public string SeatSecondaryColor { get; set; }
    public bool? SeatsOnly { get; set; }             // só true muda: estádio só com cadeiras
    public int? Scale { get; set; }                  // capacidade total pedida
    public string Layout { get; set; }               // default, no-ends, two-stands, three-stands, one-stand
    /// <summary>Por tribuna: top, bottom, left, right, topLeft, topRight, bottomLeft, bottomRight.</summary>
    public Dictionary<string, Tribuna> Slots { get; set; }
    public string Color { get; set; }                // cor do setor inteiro (_PrimerColor)
    public Dictionary<string, string> Sides { get; set; }         // cor por setor
    public float? Strength { get; set; }             // _PrimerStrength
    public string ConcreteColor { get; set; }
    public Dictionary<string, string> ConcreteSides { get; set; } // concreto por setor
    public string RoofColor { get; set; }
}

/// <summary>Uma tribuna (um slot de Stands.Slots).</summary>
public sealed class Tribuna
{
    public int? Capacity { get; set; }               // explícita: vale mais que os assentos da malha
    public int? Age { get; set; }
    public bool? Roof { get; set; }
    public bool? Renovation { get; set; }
    public bool? Hidden { get; set; }                // a tribuna do jogo some na pintura
    public string Peca { get; set; }                 // nome da peça (StandScriptableObject)
}

/// <summary>Os bancos de reservas.</summary>
public sealed class Bancos
{
    public string[] SeatColors { get; set; }         // _ColorA, _ColorB, _ColorC das cadeiras
    public string BodyColor { get; set; }            // o resto do banco
}

/// <summary>O estádio em geral ([STADIUM]).</summary>
public sealed class Geral
{
    public int? Capacity { get; set; }
    public int? Age { get; set; }
    public bool? Enclosed { get; set; }
    public float? GapToStands { get; set; }
    public bool? DigitalBoards { get; set; }
    public string PrimaryColor { get; set; }         // StadiumPrimaryColour
    public string SecondaryColor { get; set; }
}

/// <summary>O gramado.</summary>
public sealed class Gramado
{
    public float? Length { get; set; }               // 90 a 120 m
    public float? Width { get; set; }                // 45 a 90 m
    public bool? Heating { get; set; }
}
