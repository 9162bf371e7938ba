/*
 * Runtime operating modes; Nominal is zero, so it is the default value.
 */
namespace FendaVia.Em2s.Runtime;

public enum RuntimeMode
{
    Nominal,
    Minimal,
}
