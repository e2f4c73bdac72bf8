/*
 * Two enums map each import kind and its template download to a relative route kept in the
 * Description attribute, listed in the same order for tipos, classificacoes, entidades and
 * correspondencias.
 */
using System.ComponentModel;

namespace Correio.Api.Enums
{
    public enum Importacoes
    {
        [Description("import/tipos")]
        ImportacaoTipos,
        [Description("import/classificacoes")]
        ImportacaoClassificacoes,
        [Description("import/entidades")]
        ImportacaoEntidades,
        /// <summary>
        /// The correspondence member is named just Import, unlike the other members.
        /// </summary>
        [Description("import/correspondencias")]
        Import
    }

    public enum TemplatesImportacoes
    {
        [Description("import/template/tipos")]
        TemplateImportacaoTipos,
        [Description("import/template/classificacoes")]
        TemplateImportacaoClassificacoes,
        [Description("import/template/entidades")]
        TemplateImportacaoEntidades,
        /// <summary>
        /// Its counterpart in the template enum is likewise named TemplateImport.
        /// </summary>
        [Description("import/template/correspondencias")]
        TemplateImport
    }
  
}
