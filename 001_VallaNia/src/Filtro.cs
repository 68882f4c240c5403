/*
 * Type of the recipe's "Filtro" entry. No code evaluates a filter yet, so it carries no members;
 * a "Filtro" object in a recipe file is read and ignored.
 */
namespace VallaNia;

/// <summary>Condição da receita (ainda sem campos: nada a avalia).</summary>
public sealed class Filtro
{
}
