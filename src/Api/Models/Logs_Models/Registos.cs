/*
 * Concrete audit log entries, one class per recorded action, each fixing its Accao label and
 * composing PrettyPrint from the LogBase helpers. Creation and deletion entries list non-empty
 * fields with Campo. Change entries pair each field with its _anterior value through Alterado, so
 * only fields that differ appear. Several subclasses reuse a parent's fields and text and change
 * only Accao. A summary is null when a type returns a single Alterado that finds no change, and ""
 * when Texto receives only nulls.
 */
using System;
using System.Collections.Generic;

namespace Correio.Api.Models.Logs_Models
{
    public class FicheiroCriado : RegistoLog
    {
        public string OriginalName { get; set; }
        public override string Accao { get { return "Anexo criado"; } }
        public override string PrettyPrint()
        {
            // Registo always has text, so the entry names its record even when OriginalName is
            // blank.
            return Texto(Registo, Campo("Ficheiro", OriginalName));
        }
    }

    /// <summary>
    /// Same fields and summary as FicheiroCriado; only the label differs.
    /// </summary>
    public class FicheiroApagado : FicheiroCriado
    {
        public override string Accao { get { return "Anexo apagado"; } }
    }

    public class OficioCriado : RegistoLog
    {
        public string Nome { get; set; }
        public string Assunto { get; set; }
        public override string Accao { get { return "Ofício criado"; } }
        public override string PrettyPrint()
        {
            return Texto(Registo, Campo("Ofício", Nome), Campo("Assunto", Assunto));
        }
    }

    /// <summary>
    /// Reuses OficioCriado's fields and summary under the deletion label.
    /// </summary>
    public class OficioApagado : OficioCriado
    {
        public override string Accao { get { return "Ofício apagado"; } }
    }

    public class SaidaApagadaNaBD : RegistoLog
    {
        public override string Accao { get { return "Registo apagado"; } }
        public override string PrettyPrint()
        {
            // Prints only the record identifier. That always contains " nº ", so the text is never
            // empty.
            return Registo;
        }
    }

    public class SaidaCriada : RegistoLog
    {
        public DateTime Data { get; set; }
        public string Assunto { get; set; }
        public string ClassificacaoID { get; set; }
        public string EntidadeID { get; set; }
        public string TipoID { get; set; }
        public override string Accao { get { return "Registo criado"; } }
        public override string PrettyPrint()
        {
            // Data is a non-nullable DateTime, so its fragment always appears, formatted
            // dd/MM/yyyy HH:mm. The other fields drop out when empty.
            return Texto(Registo, Campo("Data", Data), Campo("Assunto", Assunto), Campo("Classificação", ClassificacaoID), Campo("Entidade", EntidadeID), Campo("Tipo", TipoID));
        }
    }

    /// <summary>
    /// Prints exactly like SaidaCriada under the import label.
    /// </summary>
    public class ImportacaoRegistos : SaidaCriada
    {
        public override string Accao { get { return "Importação de registos"; } }
    }

    public class SaidaApagada : SaidaCriada
    {
        public string Referencia { get; set; }
        public string Observacao { get; set; }
        public string NossaResposta { get; set; }
        public string VossaResposta { get; set; }
        public override string Accao { get { return "Registo eliminado"; } }
        public override string PrettyPrint()
        {
            // base.PrettyPrint is already joined with "; ", so wrapping it in Texto gives one flat
            // list with the reference and note fields after it.
            return Texto(base.PrettyPrint(), Campo("Referência", Referencia), Campo("Observação", Observacao), Campo("N/ Ref.", NossaResposta), Campo("V/ Ref.", VossaResposta));
        }
    }

    /// <summary>
    /// Each tracked field has an _anterior twin holding its value before the edit.
    /// </summary>
    public class SaidaEditada : RegistoLog
    {
        public string Assunto { get; set; }
        public string Assunto_anterior { get; set; }
        public string ClassificacaoID { get; set; }
        public string ClassificacaoID_anterior { get; set; }
        public DateTime Data { get; set; }
        public DateTime Data_anterior { get; set; }
        public string EntidadeID { get; set; }
        public string EntidadeID_anterior { get; set; }
        public string TipoID { get; set; }
        public string TipoID_anterior { get; set; }
        public string Responsavel { get; set; }
        public string Responsavel_anterior { get; set; }
        public string Observacao { get; set; }
        public string Observacao_anterior { get; set; }
        public string NumeroRespostaAssociada { get; set; }
        public string NumeroRespostaAssociada_anterior { get; set; }
        public string NRef { get; set; }
        public string NRef_anterior { get; set; }
        public string VRef { get; set; }
        public string VRef_anterior { get; set; }
        public string DataRespostaSaida { get; set; }
        public string DataRespostaSaida_anterior { get; set; }
        public string DataLimiteResposta { get; set; }
        public string DataLimiteResposta_anterior { get; set; }
        public string Tratamento { get; set; }
        public string Tratamento_anterior { get; set; }
        public bool AlterouAguardaResposta { get; set; }
        public bool AlterouConfidencial { get; set; }
        public bool AlterouImportante { get; set; }
        public bool AlterouOficio { get; set; }
        public override string Accao { get { return "Registo alterado"; } }
        public override string PrettyPrint()
        {
            // Lists the record identifier, then every field whose old and new text differ. The
            // four flags print a fixed phrase only when true and carry no before/after values. The
            // date and reference fields other than Data are strings here, so they are compared as
            // text.
            return Texto(Registo, Alterado("Assunto", Assunto_anterior, Assunto), Alterado("Classificação", ClassificacaoID_anterior, ClassificacaoID),
                Alterado("Data", Data_anterior, Data), Alterado("Entidade", EntidadeID_anterior, EntidadeID), Alterado("Tipo", TipoID_anterior, TipoID),
                Alterado("Responsável", Responsavel_anterior, Responsavel), Alterado("Observação", Observacao_anterior, Observacao),
                Alterado("Resposta associada", NumeroRespostaAssociada_anterior, NumeroRespostaAssociada), Alterado("N/ Ref.", NRef_anterior, NRef), Alterado("V/ Ref.", VRef_anterior, VRef),
                Alterado("Data de resposta", DataRespostaSaida_anterior, DataRespostaSaida), Alterado("Data limite de resposta", DataLimiteResposta_anterior, DataLimiteResposta),
                Alterado("Tratamento", Tratamento_anterior, Tratamento), SeVerdade(AlterouAguardaResposta, "Aguarda resposta alterado"), SeVerdade(AlterouConfidencial, "Confidencial alterado"),
                SeVerdade(AlterouImportante, "Importante alterado"), SeVerdade(AlterouOficio, "Ofício alterado"));
        }
    }

    /// <summary>
    /// Derives from LogBase, not RegistoLog, so no record identifier is printed.
    /// </summary>
    public class AnoCivilAlterado : LogBase
    {
        public string Ano { get; set; }
        public string AnoAnterior { get; set; }
        public override string Accao { get { return "Ano civil alterado"; } }
        public override string PrettyPrint()
        {
            // Returns Alterado directly, so an unchanged year gives null rather than "".
            return Alterado("Ano civil", AnoAnterior, Ano);
        }
    }

    public class DadosEscolaAlterados : LogBase
    {
        public string Nome { get; set; }
        public string Nome_anterior { get; set; }
        public string Morada { get; set; }
        public string Morada_anterior { get; set; }
        public string Telefone { get; set; }
        public string Telefone_anterior { get; set; }
        public string Fax { get; set; }
        public string Fax_anterior { get; set; }
        public string Email { get; set; }
        public string Email_anterior { get; set; }
        public override string Accao { get { return "Dados da escola alterados"; } }
        public override string PrettyPrint()
        {
            // When nothing differs every fragment is null and the summary is "".
            return Texto(Alterado("Nome", Nome_anterior, Nome), Alterado("Morada", Morada_anterior, Morada), Alterado("Telefone", Telefone_anterior, Telefone),
                Alterado("Fax", Fax_anterior, Fax), Alterado("Email", Email_anterior, Email));
        }
    }

    public class LogotipoCriado : LogBase
    {
        public string Logotipo { get; set; }
        public string Logotipo_anterior { get; set; }
        public override string Accao { get { return "Logotipo alterado"; } }
        public override string PrettyPrint()
        {
            // Logo values are compared and printed as text like any other field, and the result is
            // null when they match.
            return Alterado("Logotipo", Logotipo_anterior, Logotipo);
        }
    }

    public class RodapeCriado : LogBase
    {
        public string Rodape { get; set; }
        public string Rodape_anterior { get; set; }
        public override string Accao { get { return "Rodapé alterado"; } }
        public override string PrettyPrint()
        {
            return Alterado("Rodapé", Rodape_anterior, Rodape);
        }
    }

    public class EntidadeApagada : LogBase
    {
        public string Designacao { get; set; }
        public string Morada { get; set; }
        public string Telefone { get; set; }
        public string Telemovel { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public override string Accao { get { return "Entidade apagada"; } }
        public override string PrettyPrint()
        {
            // Telemovel is labelled Telefone 2, the same name Entidade.FieldsHeader uses for that
            // column.
            return Texto(Campo("Nome", Designacao), Campo("Morada", Morada), Campo("Telefone", Telefone), Campo("Telefone 2", Telemovel), Campo("Fax", Fax), Campo("Email", Email));
        }
    }

    /// <summary>
    /// Derives from EntidadeApagada, so Designacao, Morada, the phones, Fax and Email come from
    /// there.
    /// </summary>
    public class EntidadeCriada : EntidadeApagada
    {
        public string CodigoPostal { get; set; }
        public string CodigoPostalLocalidade { get; set; }
        public string NIF { get; set; }
        public string Tratamento { get; set; }
        public List<Responsavel> Responsaveis { get; set; }
        public override string Accao { get { return "Entidade criada"; } }
        public override string PrettyPrint()
        {
            // Starts with EntidadeApagada's fragments, then adds postal code, locality, NIF,
            // Tratamento and the responsible people as one Nomes string.
            return Texto(base.PrettyPrint(), Campo("Código postal", CodigoPostal), Campo("Localidade", CodigoPostalLocalidade), Campo("NIF", NIF),
                Campo("Tratamento", Tratamento), Campo("Responsáveis", Nomes(Responsaveis)));
        }
    }

    public class ImportacaoEntidades : EntidadeCriada
    {
        public override string Accao { get { return "Importação de entidades"; } }
    }

    /// <summary>
    /// Takes every current value from EntidadeCriada and EntidadeApagada and adds the _anterior
    /// twins.
    /// </summary>
    public class EntidadeAlterada : EntidadeCriada
    {
        public string Designacao_anterior { get; set; }
        public string Morada_anterior { get; set; }
        public string Telefone_anterior { get; set; }
        public string Telemovel_anterior { get; set; }
        public string Fax_anterior { get; set; }
        public string Email_anterior { get; set; }
        public string CodigoPostal_anterior { get; set; }
        public string CodigoPostalLocalidade_anterior { get; set; }
        public string NIF_anterior { get; set; }
        public string Tratamento_anterior { get; set; }
        public List<Responsavel> Responsaveis_anteriores { get; set; }
        public override string Accao { get { return "Entidade alterada"; } }
        public override string PrettyPrint()
        {
            // The current Designacao is printed first so the entity is named even when its name
            // did not change. The people pair is compared only when the new list has at least one
            // entry, so an empty or null new list reports no change to people. For example, [X]
            // before and [X, Y] after gives Responsáveis: 'X' -> 'X, Y'.
            return Texto(Campo("Entidade", Designacao), Alterado("Nome", Designacao_anterior, Designacao), Alterado("Morada", Morada_anterior, Morada),
                Alterado("Código postal", CodigoPostal_anterior, CodigoPostal), Alterado("Localidade", CodigoPostalLocalidade_anterior, CodigoPostalLocalidade),
                Alterado("Email", Email_anterior, Email), Alterado("NIF", NIF_anterior, NIF), Alterado("Telefone", Telefone_anterior, Telefone),
                Alterado("Telefone 2", Telemovel_anterior, Telemovel), Alterado("Fax", Fax_anterior, Fax), Alterado("Tratamento", Tratamento_anterior, Tratamento),
                Responsaveis?.Count > 0 ? Alterado("Responsáveis", Nomes(Responsaveis_anteriores), Nomes(Responsaveis)) : null);
        }
    }

    public class ResponsavelApagado : LogBase
    {
        public string Nome { get; set; }
        public string Observacao { get; set; }
        public Entidade IDentidade { get; set; }
        public override string Accao { get { return "Responsável apagado"; } }
        public override string PrettyPrint()
        {
            // The entity is shown by its Designacao; a null IDentidade drops that fragment.
            return Texto(Campo("Nome", Nome), Campo("Observação", Observacao), Campo("Entidade", IDentidade?.Designacao));
        }
    }

    /// <summary>
    /// Same summary as ResponsavelApagado under the creation label.
    /// </summary>
    public class ResponsavelCriado : ResponsavelApagado
    {
        public override string Accao { get { return "Responsável criado"; } }
    }

    public class ResponsavelAlterado : LogBase
    {
        public string Nome { get; set; }
        public string Nome_anterior { get; set; }
        public string Observacao { get; set; }
        public string Observacao_anterior { get; set; }
        public override string Accao { get { return "Responsável alterado"; } }
        public override string PrettyPrint()
        {
            // Names the person by the new Nome first, then lists only the fields that changed.
            return Texto(Campo("Responsável", Nome), Alterado("Nome", Nome_anterior, Nome), Alterado("Observação", Observacao_anterior, Observacao));
        }
    }

    public class ModeloOficioApagado : LogBase
    {
        public string Nome { get; set; }
        public string Assunto { get; set; }
        public override string Accao { get { return "Modelo de ofício apagado"; } }
        public override string PrettyPrint()
        {
            return Texto(Campo("Nome", Nome), Campo("Assunto", Assunto));
        }
    }

    /// <summary>
    /// Adds the template body, which OficiosService fills and so ends up in the serialized log
    /// JSON. The inherited PrettyPrint still shows only Nome and Assunto.
    /// </summary>
    public class ModeloOficioCriado : ModeloOficioApagado
    {
        public string Oficio { get; set; }
        public override string Accao { get { return "Modelo de ofício criado"; } }
    }

    public class ModeloOficioAlterado : LogBase
    {
        public string Nome { get; set; }
        public string Nome_anterior { get; set; }
        public string Assunto { get; set; }
        public string Assunto_anterior { get; set; }
        public bool AlteracaoNoOficio { get; set; }
        public override string Accao { get { return "Modelo de ofício alterado"; } }
        public override string PrettyPrint()
        {
            // The body change appears only as a fixed phrase, since only the AlteracaoNoOficio
            // flag is kept.
            return Texto(Campo("Modelo", Nome), Alterado("Nome", Nome_anterior, Nome), Alterado("Assunto", Assunto_anterior, Assunto), SeVerdade(AlteracaoNoOficio, "Texto do ofício alterado"));
        }
    }

    /// <summary>
    /// Designation-only entry: inherits DesignacaoLog's one-field summary and sets just its label,
    /// as do the next five classes.
    /// </summary>
    public class TipoCriado : DesignacaoLog
    {
        public override string Accao { get { return "Tipo criado"; } }
    }

    public class TipoApagado : DesignacaoLog
    {
        public override string Accao { get { return "Tipo apagado"; } }
    }

    public class ImportacaoTipos : DesignacaoLog
    {
        public override string Accao { get { return "Importação de tipos"; } }
    }

    public class ClassificacaoCriada : DesignacaoLog
    {
        public override string Accao { get { return "Classificação criada"; } }
    }

    public class ClassificacaoApagada : DesignacaoLog
    {
        public override string Accao { get { return "Classificação apagada"; } }
    }

    public class ImportacaoClassificacoes : DesignacaoLog
    {
        public override string Accao { get { return "Importação de classificações"; } }
    }

    public class TipoAlterado : DesignacaoLog
    {
        public string Designacao_anterior { get; set; }
        public override string Accao { get { return "Tipo alterado"; } }
        public override string PrettyPrint()
        {
            // Replaces the inherited summary with a before/after pair, which is null when the
            // designation is unchanged.
            return Alterado("Designação", Designacao_anterior, Designacao);
        }
    }

    /// <summary>
    /// Derives from LogBase directly and uses its own pair of names, so it shares no fields with
    /// DesignacaoLog.
    /// </summary>
    public class ClassificacaoAlterada : LogBase
    {
        public string DesignacaoAnterior { get; set; }
        public string DesignacaoAtual { get; set; }
        public override string Accao { get { return "Classificação alterada"; } }
        public override string PrettyPrint()
        {
            return Alterado("Designação", DesignacaoAnterior, DesignacaoAtual);
        }
    }
}
