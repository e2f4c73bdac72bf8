/*
 * Stores audit log entries in a database table through OrmLite and reads them back as typed log
 * objects for display. AddLog writes one row holding the caller's IP, the user, a JSON description
 * and the full name of the log class that produced it, stamped with the local time. GetAllLogs
 * loads every row through GetLogs. For each row, DevolveTipoObjeto uses the stored class name to
 * pick a private helper, which deserializes the JSON into that class so its PrettyPrint and Accao
 * can fill the outgoing Models.Logs. GetCategoriasLogs lists Accao values by creating an instance
 * of each loaded type that implements ILogs. The class-name string written by AddLog is the only
 * link between a row and its decoder, so both sides must agree exactly.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

namespace Correio.Api.DataServices.Services
{
    /// <summary>
    /// All members are static and keep no state between calls. Each database call opens and
    /// disposes its own connection from DataConfig.dbFactory.
    /// </summary>
    public class LogService
    {
        /// <summary>
        /// Builds the display list eagerly, so the whole table is read and parsed on every call.
        /// Row fields are copied as stored, and only PrettyPrint and Accao come from the decoded
        /// object.
        /// </summary>
        public static IEnumerable<Models.Logs> GetAllLogs()
        {
            List<Models.Logs> LogsLista = new List<Models.Logs>();
            // Rows whose Id is 0 are skipped. GetLogs copies Id straight from the database, so
            // this only drops rows actually stored with that value.
            var allLogs = GetLogs().Where(x => x.Id != 0);
            foreach (var item in allLogs)
            {
                // DevolveTipoObjeto returns null for a class name it does not know, and log is
                // used below without a check. Every row reaching here must therefore carry one of
                // the class names handled there.
                ILogs log = DevolveTipoObjeto(item);
                // ID maps from the data layer's Id. The other row fields pass through unchanged,
                // including CreatedOn as the string AddLog wrote.
                LogsLista.Add(new Models.Logs
                {
                    CreatedBy = item.CreatedBy,
                    CreatedOn = item.CreatedOn,
                    Descricao = item.Descricao,
                    IP = item.IP,
                    ID = item.Id,
                    PrettyPrint = log.PrettyPrint(),
                    Accao = log.Accao
                });
            }

            return LogsLista;
        }

        /// <summary>
        /// Das todas as categorias disponíveis nas classes que implementam ILogs, selecciona-se o nome associado à classe
        /// </summary>
        /// <returns></returns>
        public static IEnumerable<string> GetCategoriasLogs()
        {
            // Scans every assembly loaded in the current AppDomain when called. It keeps types
            // whose interface list includes ILogs and that have a public parameterless
            // constructor, creates one instance of each and yields its Accao. The rest of the
            // query is lazy, so type scanning and instantiation run again each time the result is
            // enumerated. Types sharing an Accao produce repeated entries, since nothing removes
            // duplicates.
            return AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(assembly => assembly.GetTypes(), (assembly, t) => new { assembly, t })
                    .Where(b => b.t.GetInterfaces().Contains(typeof(ILogs)) && b.t.GetConstructor(Type.EmptyTypes) != null)
                    .Select(b => (Activator.CreateInstance(b.t) as ILogs).Accao);
        }

        /// <summary>
        /// Maps a stored row to its log class by comparing ObjClassID with each known type's
        /// FullName in turn, then passes Descricao to the matching helper to deserialize. The
        /// comparison is an exact, case-sensitive string match, so renaming a log class or moving
        /// it to another namespace leaves its older rows unmatched. A new log type needs both a
        /// branch here and a helper below, or its rows cannot be displayed.
        /// </summary>
        private static ILogs DevolveTipoObjeto(Correio.ApiDal.Logs item)
        {
            // Each test creates a throwaway instance only to read its runtime type name. When
            // there is no match, control falls through to the next type in the listed order.
            if (item.ObjClassID == new FicheiroApagado().GetType().FullName)
            {
                return AdicionaFicheiroApagado(item.Descricao);
            }
            if (item.ObjClassID == new FicheiroCriado().GetType().FullName)
            {
                return AdicionaFicheiro(item.Descricao);
            }
            if (item.ObjClassID == new ClassificacaoAlterada().GetType().FullName)
            {
                return AlteraClassificacao(item.Descricao);
            }
            if (item.ObjClassID == new ClassificacaoCriada().GetType().FullName)
            {
                return CriaClassificacao(item.Descricao);
            }
            if (item.ObjClassID == new ClassificacaoApagada().GetType().FullName)
            {
                return ApagaClassificacao(item.Descricao);
            }
            if (item.ObjClassID == new SaidaCriada().GetType().FullName)
            {
                return CriaSaida(item.Descricao);
            }
            if (item.ObjClassID == new SaidaEditada().GetType().FullName)
            {
                return AlteraSaida(item.Descricao);
            }
            if (item.ObjClassID == new SaidaApagadaNaBD().GetType().FullName)
            {
                return ApagaBDSaida(item.Descricao);
            }
            if (item.ObjClassID == new SaidaApagada().GetType().FullName)
            {
                return ApagaSaida(item.Descricao);
            }
            if (item.ObjClassID == new AnoCivilAlterado().GetType().FullName)
            {
                return AnoAlterado(item.Descricao);
            }
            if (item.ObjClassID == new DadosEscolaAlterados().GetType().FullName)
            {
                return DadosEscolaAlterados(item.Descricao);
            }
            if (item.ObjClassID == new LogotipoCriado().GetType().FullName)
            {
                return LogotipoAlterado(item.Descricao);
            }
            if (item.ObjClassID == new EntidadeCriada().GetType().FullName)
            {
                return EntidadeCriada(item.Descricao);
            }
            if (item.ObjClassID == new EntidadeAlterada().GetType().FullName)
            {
                return EntidadeAlterada(item.Descricao);
            }
            if (item.ObjClassID == new EntidadeApagada().GetType().FullName)
            {
                return EntidadeApagada(item.Descricao);
            }
            if (item.ObjClassID == new ResponsavelCriado().GetType().FullName)
            {
                return ResponsavelCriado(item.Descricao);
            }
            if (item.ObjClassID == new ResponsavelAlterado().GetType().FullName)
            {
                return ResponsavelAlterado(item.Descricao);
            }
            if (item.ObjClassID == new ResponsavelApagado().GetType().FullName)
            {
                return ResponsavelApagado(item.Descricao);
            }
            if (item.ObjClassID == new ImportacaoClassificacoes().GetType().FullName)
            {
                return ImportacaoClassificao(item.Descricao);
            }
            if (item.ObjClassID == new ImportacaoRegistos().GetType().FullName)
            {
                return ImportacaoRegisto(item.Descricao);
            }
            if (item.ObjClassID == new ImportacaoTipos().GetType().FullName)
            {
                return ImportacaoTipo(item.Descricao);
            }
            if (item.ObjClassID == new ImportacaoEntidades().GetType().FullName)
            {
                return ImportacaoEntidade(item.Descricao);
            }
            if (item.ObjClassID == new ModeloOficioCriado().GetType().FullName)
            {
                return ModeloOficioCriado(item.Descricao);
            }
            if (item.ObjClassID == new ModeloOficioAlterado().GetType().FullName)
            {
                return ModeloOficioAlterado(item.Descricao);
            }
            if (item.ObjClassID == new ModeloOficioApagado().GetType().FullName)
            {
                return ModeloOficioApagado(item.Descricao);
            }
            if (item.ObjClassID == new TipoCriado().GetType().FullName)
            {
                return TiposCriados(item.Descricao);
            }
            if (item.ObjClassID == new TipoAlterado().GetType().FullName)
            {
                return TiposAlterados(item.Descricao);
            }
            if (item.ObjClassID == new TipoApagado().GetType().FullName)
            {
                return TiposApagados(item.Descricao);
            }
            if (item.ObjClassID == new OficioCriado().GetType().FullName)
            {
                return OficiosCriados(item.Descricao);
            }
            if (item.ObjClassID == new OficioApagado().GetType().FullName)
            {
                return OficiosApagados(item.Descricao);
            }
            if (item.ObjClassID == new RodapeCriado().GetType().FullName)
            {
                return RodapesCriados(item.Descricao);
            }

            // Reached when ObjClassID matches none of the types above. GetAllLogs calls members on
            // this result directly.
            return null;
        }

        /// <summary>
        /// Every helper follows the same two steps: ServiceStack deserializes the JSON description
        /// into the target type, then only the listed properties are copied onto a new instance. A
        /// property added to a log class but not to its helper stays at the new instance's default,
        /// so PrettyPrint never sees it. Here four properties carry over: AnoCivil, Numero,
        /// OriginalName and TipoCorrespondencia.
        /// </summary>
        private static FicheiroApagado AdicionaFicheiroApagado(string item)
        {
            var ficheiro = ServiceStack.Text.JsonSerializer.DeserializeFromString<FicheiroApagado>(item);
            FicheiroApagado fc = new FicheiroApagado();
            fc.AnoCivil = ficheiro.AnoCivil;
            fc.Numero = ficheiro.Numero;
            fc.OriginalName = ficheiro.OriginalName;
            fc.TipoCorrespondencia = ficheiro.TipoCorrespondencia;
            return fc;
        }
        /// <summary>
        /// Copies the same four fields as AdicionaFicheiroApagado, but into a FicheiroCriado. The
        /// class built decides which Accao and PrettyPrint the row shows.
        /// </summary>
        private static FicheiroCriado AdicionaFicheiro(string item)
        {
            var ficheiro = ServiceStack.Text.JsonSerializer.DeserializeFromString<FicheiroCriado>(item);
            FicheiroCriado fc = new FicheiroCriado();
            fc.AnoCivil = ficheiro.AnoCivil;
            fc.Numero = ficheiro.Numero;
            fc.OriginalName = ficheiro.OriginalName;
            fc.TipoCorrespondencia = ficheiro.TipoCorrespondencia;
            return fc;
        }
        /// <summary>
        /// Keeps both the previous and the current designation, so the change can be shown as a
        /// before and after pair.
        /// </summary>
        private static ClassificacaoAlterada AlteraClassificacao(string item)
        {
            var cla = ServiceStack.Text.JsonSerializer.DeserializeFromString<ClassificacaoAlterada>(item);
            ClassificacaoAlterada cls = new ClassificacaoAlterada();
            cls.DesignacaoAnterior = cla.DesignacaoAnterior;
            cls.DesignacaoAtual = cla.DesignacaoAtual;
            return cls;
        }
        /// <summary>
        /// Only Designacao survives. Any other field present in the JSON is dropped by the copy.
        /// </summary>
        private static ClassificacaoCriada CriaClassificacao(string item)
        {
            var cla = ServiceStack.Text.JsonSerializer.DeserializeFromString<ClassificacaoCriada>(item);
            ClassificacaoCriada cls = new ClassificacaoCriada();
            cls.Designacao = cla.Designacao;
            return cls;
        }
        private static ClassificacaoApagada ApagaClassificacao(string item)
        {
            var cla = ServiceStack.Text.JsonSerializer.DeserializeFromString<ClassificacaoApagada>(item);
            ClassificacaoApagada cls = new ClassificacaoApagada();
            cls.Designacao = cla.Designacao;
            return cls;
        }

        /// <summary>
        /// Copies eight fields into a SaidaCriada: year, number, correspondence type, subject,
        /// date, and the classification, entity and type ids. Any other value in the JSON is not
        /// carried over.
        /// </summary>
        private static SaidaCriada CriaSaida(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<SaidaCriada>(item);
            SaidaCriada si = new SaidaCriada();
            si.AnoCivil = sai.AnoCivil;
            si.Assunto = sai.Assunto;
            si.ClassificacaoID = sai.ClassificacaoID;
            si.Data = sai.Data;
            si.EntidadeID = sai.EntidadeID;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            si.TipoID = sai.TipoID;
            return si;
        }

        /// <summary>
        /// The largest mapping pairs each current value with its _anterior counterpart: subject,
        /// classification, date, entity, type, both references, associated reply number, reply
        /// deadline, reply date, observation and responsible person. The Alterou flags are copied
        /// alongside. AnoCivil, Numero and TipoCorrespondencia have no _anterior field and are
        /// copied once. A field left out of this list is lost before PrettyPrint runs.
        /// </summary>
        private static SaidaEditada AlteraSaida(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<SaidaEditada>(item);
            SaidaEditada si = new SaidaEditada();
            si.AnoCivil = sai.AnoCivil;
            si.Assunto = sai.Assunto;
            si.Assunto_anterior = sai.Assunto_anterior;
            si.ClassificacaoID = sai.ClassificacaoID;
            si.ClassificacaoID_anterior = sai.ClassificacaoID_anterior;
            si.Data_anterior = sai.Data_anterior;
            si.Data = sai.Data;
            si.EntidadeID = sai.EntidadeID;
            si.EntidadeID_anterior = sai.EntidadeID_anterior;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            si.TipoID = sai.TipoID;
            si.TipoID_anterior = sai.TipoID_anterior;
            si.AlterouAguardaResposta = sai.AlterouAguardaResposta;
            si.AlterouConfidencial = sai.AlterouConfidencial;
            si.AlterouImportante = sai.AlterouImportante;
            si.AlterouOficio = sai.AlterouOficio;
            si.DataLimiteResposta = sai.DataLimiteResposta;
            si.DataRespostaSaida_anterior = sai.DataRespostaSaida_anterior;
            si.VRef = sai.VRef;
            si.VRef_anterior = sai.VRef_anterior;
            si.NRef = sai.NRef;
            si.NRef_anterior = sai.NRef_anterior;
            si.NumeroRespostaAssociada = sai.NumeroRespostaAssociada;
            si.NumeroRespostaAssociada_anterior = sai.NumeroRespostaAssociada_anterior;
            si.DataLimiteResposta_anterior = sai.DataLimiteResposta_anterior;
            si.DataRespostaSaida = sai.DataRespostaSaida;
            si.Observacao = sai.Observacao;
            si.Observacao_anterior = sai.Observacao_anterior;
            si.Responsavel = sai.Responsavel;
            si.Responsavel_anterior = sai.Responsavel_anterior;

            return si;
        }

        /// <summary>
        /// Keeps only AnoCivil, Numero and TipoCorrespondencia. Its branch is tested before
        /// SaidaApagada's, but matching is by exact name, so the order does not change which helper
        /// runs.
        /// </summary>
        private static SaidaApagadaNaBD ApagaBDSaida(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<SaidaApagadaNaBD>(item);
            SaidaApagadaNaBD si = new SaidaApagadaNaBD();
            si.AnoCivil = sai.AnoCivil;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            return si;
        }

        /// <summary>
        /// Copies twelve properties: the record's identity plus its content, references and
        /// observation at the time it was removed.
        /// </summary>
        private static SaidaApagada ApagaSaida(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<SaidaApagada>(item);
            SaidaApagada si = new SaidaApagada();
            si.AnoCivil = sai.AnoCivil;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            si.Assunto = sai.Assunto;
            si.ClassificacaoID = sai.ClassificacaoID;
            si.Data = sai.Data;
            si.EntidadeID = sai.EntidadeID;
            si.NossaResposta = sai.NossaResposta;
            si.Observacao = sai.Observacao;
            si.Referencia = sai.Referencia;
            si.TipoID = sai.TipoID;
            si.VossaResposta = sai.VossaResposta;
            return si;
        }

        /// <summary>
        /// Pairs the new Ano with AnoAnterior.
        /// </summary>
        private static AnoCivilAlterado AnoAlterado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<AnoCivilAlterado>(item);
            AnoCivilAlterado si = new AnoCivilAlterado();
            si.Ano = sai.Ano;
            si.AnoAnterior = sai.AnoAnterior;
            return si;
        }

        /// <summary>
        /// Each of the five contact fields is copied together with its _anterior value, so both
        /// sides of every change reach PrettyPrint.
        /// </summary>
        private static DadosEscolaAlterados DadosEscolaAlterados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<DadosEscolaAlterados>(item);
            DadosEscolaAlterados si = new DadosEscolaAlterados();
            si.Email = sai.Email;
            si.Email_anterior = sai.Email_anterior;
            si.Fax = sai.Fax;
            si.Fax_anterior = sai.Fax_anterior;
            si.Morada = sai.Morada;
            si.Morada_anterior = sai.Morada_anterior;
            si.Nome = sai.Nome;
            si.Nome_anterior = sai.Nome_anterior;
            si.Telefone = sai.Telefone;
            si.Telefone_anterior = sai.Telefone_anterior;
            return si;
        }

        /// <summary>
        /// Builds a LogotipoCriado, the type its DevolveTipoObjeto branch matches, carrying the
        /// current and previous Logotipo values.
        /// </summary>
        private static LogotipoCriado LogotipoAlterado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<LogotipoCriado>(item);
            LogotipoCriado si = new LogotipoCriado();
            si.Logotipo = sai.Logotipo;
            si.Logotipo_anterior = sai.Logotipo_anterior;

            return si;
        }

        /// <summary>
        /// Copies eleven entity fields. Responsaveis is assigned as-is from the deserialized object
        /// rather than rebuilt.
        /// </summary>
        private static EntidadeCriada EntidadeCriada(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<EntidadeCriada>(item);
            EntidadeCriada si = new EntidadeCriada();
            si.CodigoPostal = sai.CodigoPostal;
            si.CodigoPostalLocalidade = sai.CodigoPostalLocalidade;
            si.Designacao = sai.Designacao;
            si.Email = sai.Email;
            si.Fax = sai.Fax;
            si.Morada = sai.Morada;
            si.NIF = sai.NIF;
            si.Responsaveis = sai.Responsaveis;
            si.Telefone = sai.Telefone;
            si.Telemovel = sai.Telemovel;
            si.Tratamento = sai.Tratamento;
            return si;
        }

        /// <summary>
        /// Every field copied for EntidadeCriada appears here with its previous value. Responsaveis
        /// pairs with Responsaveis_anteriores rather than with an _anterior name.
        /// </summary>
        private static EntidadeAlterada EntidadeAlterada(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<EntidadeAlterada>(item);
            EntidadeAlterada si = new EntidadeAlterada();
            si.CodigoPostal = sai.CodigoPostal;
            si.CodigoPostal_anterior = sai.CodigoPostal_anterior;
            si.CodigoPostalLocalidade = sai.CodigoPostalLocalidade;
            si.CodigoPostalLocalidade_anterior = sai.CodigoPostalLocalidade_anterior;
            si.Designacao = sai.Designacao;
            si.Designacao_anterior = sai.Designacao_anterior;
            si.Email = sai.Email;
            si.Email_anterior = sai.Email_anterior;
            si.Fax = sai.Fax;
            si.Fax_anterior = sai.Fax_anterior;
            si.Morada = sai.Morada;
            si.Morada_anterior = sai.Morada_anterior;
            si.NIF = sai.NIF;
            si.NIF_anterior = sai.NIF_anterior;
            si.Responsaveis = sai.Responsaveis;
            si.Responsaveis_anteriores = sai.Responsaveis_anteriores;
            si.Telefone = sai.Telefone;
            si.Telefone_anterior = sai.Telefone_anterior;
            si.Telemovel = sai.Telemovel;
            si.Telemovel_anterior = sai.Telemovel_anterior;
            si.Tratamento = sai.Tratamento;
            si.Tratamento_anterior = sai.Tratamento_anterior;
            return si;
        }

        /// <summary>
        /// Only six descriptive fields survive. NIF, postal code, Tratamento and Responsaveis are
        /// not copied for this record.
        /// </summary>
        private static EntidadeApagada EntidadeApagada(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<EntidadeApagada>(item);
            EntidadeApagada si = new EntidadeApagada();
            si.Designacao = sai.Designacao;
            si.Email = sai.Email;
            si.Fax = sai.Fax;
            si.Morada = sai.Morada;
            si.Telefone = sai.Telefone;
            si.Telemovel = sai.Telemovel;

            return si;
        }

        /// <summary>
        /// Keeps IDentidade alongside Nome and Observacao. ResponsavelAlterado below does not copy
        /// it, while ResponsavelApagado does.
        /// </summary>
        private static ResponsavelCriado ResponsavelCriado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ResponsavelCriado>(item);
            ResponsavelCriado si = new ResponsavelCriado();
            si.IDentidade = sai.IDentidade;
            si.Nome = sai.Nome;
            si.Observacao = sai.Observacao;
            return si;
        }

        private static ResponsavelAlterado ResponsavelAlterado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ResponsavelAlterado>(item);
            ResponsavelAlterado si = new ResponsavelAlterado();
            si.Nome = sai.Nome;
            si.Nome_anterior = sai.Nome_anterior;
            si.Observacao = sai.Observacao;
            si.Observacao_anterior = sai.Observacao_anterior;
            return si;
        }

        private static ResponsavelApagado ResponsavelApagado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ResponsavelApagado>(item);
            ResponsavelApagado si = new ResponsavelApagado();
            si.Nome = sai.Nome;
            si.Observacao = sai.Observacao;
            si.IDentidade = sai.IDentidade;
            return si;
        }

        /// <summary>
        /// ImportacaoTipo and ImportacaoClassificao both reduce the JSON to its Designacao.
        /// </summary>
        private static ImportacaoTipos ImportacaoTipo(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ImportacaoTipos>(item);
            ImportacaoTipos si = new ImportacaoTipos();
            si.Designacao = sai.Designacao;
            return si;
        }

        private static ImportacaoClassificacoes ImportacaoClassificao(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ImportacaoClassificacoes>(item);
            ImportacaoClassificacoes si = new ImportacaoClassificacoes();
            si.Designacao = sai.Designacao;
            return si;
        }

        /// <summary>
        /// Copies the same eight fields as CriaSaida, but into an ImportacaoRegistos.
        /// </summary>
        private static ImportacaoRegistos ImportacaoRegisto(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ImportacaoRegistos>(item);
            ImportacaoRegistos si = new ImportacaoRegistos();
            si.AnoCivil = sai.AnoCivil;
            si.Assunto = sai.Assunto;
            si.ClassificacaoID = sai.ClassificacaoID;
            si.Data = sai.Data;
            si.EntidadeID = sai.EntidadeID;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            si.TipoID = sai.TipoID;
            return si;
        }

        /// <summary>
        /// Copies the same eleven fields as EntidadeCriada, but into an ImportacaoEntidades.
        /// </summary>
        private static ImportacaoEntidades ImportacaoEntidade(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ImportacaoEntidades>(item);
            ImportacaoEntidades si = new ImportacaoEntidades();
            si.CodigoPostal = sai.CodigoPostal;
            si.CodigoPostalLocalidade = sai.CodigoPostalLocalidade;
            si.Designacao = sai.Designacao;
            si.Email = sai.Email;
            si.Fax = sai.Fax;
            si.Morada = sai.Morada;
            si.NIF = sai.NIF;
            si.Responsaveis = sai.Responsaveis;
            si.Telefone = sai.Telefone;
            si.Telemovel = sai.Telemovel;
            si.Tratamento = sai.Tratamento;
            return si;
        }

        private static ModeloOficioCriado ModeloOficioCriado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ModeloOficioCriado>(item);
            ModeloOficioCriado si = new ModeloOficioCriado();
            si.Assunto = sai.Assunto;
            si.Oficio = sai.Oficio;
            si.Nome = sai.Nome;
            return si;
        }

        /// <summary>
        /// Subject and name are paired with their previous values. The letter body is represented
        /// only by AlteracaoNoOficio, with no old or new Oficio value copied.
        /// </summary>
        private static ModeloOficioAlterado ModeloOficioAlterado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ModeloOficioAlterado>(item);
            ModeloOficioAlterado si = new ModeloOficioAlterado();
            si.Assunto = sai.Assunto;
            si.Assunto_anterior = sai.Assunto_anterior;
            si.AlteracaoNoOficio = sai.AlteracaoNoOficio;
            si.Nome = sai.Nome;
            si.Nome_anterior = sai.Nome_anterior;
            return si;
        }

        private static ModeloOficioApagado ModeloOficioApagado(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<ModeloOficioApagado>(item);
            ModeloOficioApagado si = new ModeloOficioApagado();
            si.Assunto = sai.Assunto;
            si.Nome = sai.Nome;
            return si;
        }

        private static TipoCriado TiposCriados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<TipoCriado>(item);
            TipoCriado si = new TipoCriado();
            si.Designacao = sai.Designacao;
            return si;
        }

        /// <summary>
        /// The Tipo helpers mirror the classification ones: the created and deleted records keep
        /// Designacao, and the altered record also keeps Designacao_anterior.
        /// </summary>
        private static TipoAlterado TiposAlterados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<TipoAlterado>(item);
            TipoAlterado si = new TipoAlterado();
            si.Designacao = sai.Designacao;
            si.Designacao_anterior = sai.Designacao_anterior;
            return si;
        }

        private static TipoApagado TiposApagados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<TipoApagado>(item);
            TipoApagado si = new TipoApagado();
            si.Designacao = sai.Designacao;
            return si;
        }

        /// <summary>
        /// OficiosCriados and OficiosApagados copy the same five fields into their respective
        /// types.
        /// </summary>
        private static OficioCriado OficiosCriados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<OficioCriado>(item);
            OficioCriado si = new OficioCriado();
            si.AnoCivil = sai.AnoCivil;
            si.Assunto = sai.Assunto;
            si.Nome = sai.Nome;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            return si;
        }

        private static OficioApagado OficiosApagados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<OficioApagado>(item);
            OficioApagado si = new OficioApagado();
            si.AnoCivil = sai.AnoCivil;
            si.Assunto = sai.Assunto;
            si.Nome = sai.Nome;
            si.Numero = sai.Numero;
            si.TipoCorrespondencia = sai.TipoCorrespondencia;
            return si;
        }

        /// <summary>
        /// RodapeCriado is the only footer type handled, and it carries both Rodape and
        /// Rodape_anterior.
        /// </summary>
        private static RodapeCriado RodapesCriados(string item)
        {
            var sai = ServiceStack.Text.JsonSerializer.DeserializeFromString<RodapeCriado>(item);
            RodapeCriado si = new RodapeCriado();
            si.Rodape = sai.Rodape;
            si.Rodape_anterior = sai.Rodape_anterior;
            return si;
        }

        /// <summary>
        /// Writes one log row. objclass must be the FullName of an ILogs type handled in
        /// DevolveTipoObjeto, and objeto must be JSON that this type's helper can deserialize, or
        /// GetAllLogs cannot decode the row later. Nothing here checks either value.
        /// </summary>
        internal static void AddLog(string ip, string user, string objeto, string objclass)
        {
            using (IDbConnection dbCon = DataConfig.dbFactory.OpenDbConnection())
            {
                // CreatedOn stores DateTime.Now as text in local time and in the current culture's
                // format. Rows written under different cultures or time zones therefore hold
                // differently formatted or offset timestamps, and text order need not match time
                // order.
                dbCon.Insert(new Correio.ApiDal.Logs
                {
                    IP = ip,
                    ObjClassID = objclass,
                    Descricao = objeto,
                    CreatedBy = user,
                    CreatedOn = DateTime.Now.ToString()
                });
            }
        }
        /// <summary>
        /// Reads every row of the Logs table, with no filter or ordering requested, and returns
        /// copies of them.
        /// </summary>
        internal static IEnumerable<Correio.ApiDal.Logs> GetLogs()
        {

            List<Correio.ApiDal.Logs> vLista = new List<Correio.ApiDal.Logs>();
            using (IDbConnection dbCon = DataConfig.dbFactory.OpenDbConnection())
            {
                // ToList materializes all rows while the connection is still open.
                var lista = dbCon.Select<Correio.ApiDal.Logs>().ToList();

                foreach (var item in lista)
                {
                    // Each row is copied field by field into a new Logs object. Any column not
                    // listed here is left at its default in the returned copies.
                    vLista.Add(new ApiDal.Logs
                    {
                        Id = item.Id,
                        Descricao = item.Descricao,
                        ObjClassID = item.ObjClassID,
                        IP = item.IP,
                        CreatedBy = item.CreatedBy,
                        CreatedOn = item.CreatedOn
                    });
                }

                // Returning inside the using block still disposes the connection. vLista is
                // already complete by then, so callers never touch the closed connection.
                return vLista;
            }
        }
    }
}
