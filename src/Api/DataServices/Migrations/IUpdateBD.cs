/*
 * Contract for a dated update that targets one BdItem database and runs with a pkEscola value.
 */
using System;
using InovarMais.Core.Shared;

public interface IUpdateBD
{
    DateTime CreatedOn { get; }
    BdItem Bd { get; }
    void Run(int pkEscola);
}
