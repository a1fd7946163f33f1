/*
 * Three enumerations of named options, carrying no logic of their own.
 */
namespace telriVik.SAS
{
    public enum EN50530Tech { cSi, ThinFilm }

    public enum Mode { Basic, advanced }
    public enum SandiaTech : int { Standard, ThinFilm, HighEfficiency }
}
