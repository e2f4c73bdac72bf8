/*
 * Lists the four databases the code can reach, each with a Description label that GetDescription
 * returns in place of the member name.
 */
using System.ComponentModel;

namespace InovarMais.Core.Shared
{
    public enum BdItem
    {
        [Description("Base de dados do Correio")]
        Correio,
        [Description("Base de dados da Escola")]
        Escola,
        [Description("Base de dados do Inovar Correio")]
        Inovar_Correio,
        [Description("Base de dados do Inovar Acesso")]
        Inovar_Acesso
    }
}
