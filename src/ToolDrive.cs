/*
 * Describes one drive for the tool views, with translated display texts.
 */
using RetroFluxer.Services;
using System;
using System.Runtime.Versioning;

namespace RetroFluxer
{
    public sealed record ToolDrive(string Port, string Drive, string Type, string Device = "")
    {
        /// <summary>
        /// Any type code other than the two listed shows as 80-track 5.25 inch.
        /// </summary>
        public string TypeText => Type switch
        {
            "35" => Loc.Tr("3,5 Zoll"),
            "525_40" => Loc.Tr("5,25 Zoll 40 Spuren"),
            _ => Loc.Tr("5,25 Zoll 80 Spuren"),
        };
        public string Text => Loc.TrF($"Laufwerk {Drive} · {TypeText} · {Port}");
    }
}
