/*
 * Declares a parameterless void delegate named Action in the framework namespace.
 */
namespace DalnoVan.Known.Objects.Framework
{
    public delegate void Action();
}
