/*
 * Stores and reads correspondence records of type "Entrada" or "Saida" through OrmLite, converts
 * between database rows and API models, and writes a JSON audit log entry for every create, edit,
 * soft delete, hard delete and attachment change. Save sends a record to Create or Update
 * depending on whether it already has a Numero. Both paths write the row first, then log, then let
 * SaveAnexos copy files from disk into attachment storage. Every read goes through the batch
 * converter, which loads related lookups and attachments once per call. The "awaiting reply"
 * queries leave out records already linked to a counterpart of the opposite type.
 */
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using Correio.ApiDal;
using ServiceStack.OrmLite;
using ServiceStack.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Correspondencia = Correio.Api.Models.Correspondencia;
using CorrespondenciaDB = Correio.ApiDal.Correspondencia;
using FicheiroDB = Correio.ApiDal.Ficheiro;
using Oficios = Correio.Api.Models.Oficios;
using Classificacao = Correio.Api.Models.Classificacao;
using Tipo = Correio.Api.Models.Tipo;
using Entidade = Correio.Api.Models.Entidade;
using Responsavel = Correio.Api.Models.Responsavel;

namespace Correio.Api.DataServices.Services
{
    public partial class CorrespondenciaService
    {
        #region METODOS PUBLICOS

        /// <summary>
        /// Permanently removes a record. It returns false only when no row has this ID, and
        /// otherwise returns true. The record is read with its attachments before anything is
        /// deleted, so the log entries can still describe it after the row is gone. Each attachment
        /// is logged and then deleted by its own ID before the row itself is deleted.
        /// </summary>
        public static bool Delete(int id, string ip, string user)
        {
            var obj = GetCorrespondenciaByID(id);

            if (obj == null) return false;

            foreach (var f in obj.Ficheiros)
            {
                // "GeradoAuto" is a substring of both "OficioGeradoAuto" and "FaxGeradoAuto", the
                // names SaveAnexos checks for. Generated fax files are therefore logged as ofício
                // deletions here as well.
                if (f.OriginalName.Contains("GeradoAuto"))
                {
                    GuardaLogOficioApagado(obj, f, ip, user);
                }
                else
                {
                    AnexosService.GuardaLogAnexoApagado(f, ip, user);
                }

                AnexosService.DeleteAnexo(f.ID);
            }

            // DeleteCorrespondencia also deletes every Ficheiro row with this CorrespondenciaID,
            // so attachment rows still linked to the record are removed too.
            DeleteCorrespondencia(id);

            // Uses obj as it was read before the deletion. Its resolved classification, entity and
            // type designations are what make it into the final log entry.
            GuardaLogCorrespondenciaApagadaDefinitivamente(obj, ip, user);

            return true;
        }
        /// <summary>
        /// A document with a nonzero ID is renamed first. Then each path in Caminhos is read whole
        /// into memory and stored as an attachment of corresp.ID. A path is skipped when an
        /// attachment with the same original name already exists for that record, so a second save
        /// does not duplicate files.
        /// </summary>
        internal static void SaveAnexos(Correspondencia corresp, InfoFile doc, string ip, string user)
        {
            if (doc != null && doc.ID != 0)
            {
                AnexosService.AlterarNome(doc);
            }

            AnexosService.CreateDirectoryIfNotExists();

            foreach (var item in corresp.Caminhos)
            {
                // Duplicates are detected by original file name only, not by content. A changed
                // file with an unchanged name is therefore not stored again.
                if (AnexosService.AnexoExists(corresp.ID, item.OriginalName)) continue;

                // A missing or unreadable path throws here. The exception stops the loop, while
                // the row and the attachments saved before it stay stored.
                var bytes = File.ReadAllBytes(item.CaminhoAbsoluto);

                var anexo = AnexosService.SaveAnexo(corresp.ID, item.OriginalName, bytes);

                // Generated ofício and fax files are logged as ofício creation, using the record's
                // subject. Every other file is logged as a plain attachment.
                if (item.OriginalName.Contains("OficioGeradoAuto") || item.OriginalName.Contains("FaxGeradoAuto"))
                {
                    // This Oficios object is only built to carry the subject and stored name into
                    // the log entry. It is not written to the database.
                    GuardaLogOficioCriado(corresp, new Correio.ApiDal.Oficios {Assunto = corresp.Assunto, Nome = anexo.OriginalName}, ip, user);
                }
                else
                {
                    GuardaLogAnexoCriado(corresp, anexo, ip, user);
                }
            }
        }

        /// <summary>
        /// A null or empty Numero marks a new record, because AddCorrespondencia assigns the
        /// number. A record that already has a number is updated by its ID.
        /// </summary>
        public static Correspondencia Save(Correspondencia correspondencia, InfoFile doc, string ip, string user)
        {
            return string.IsNullOrEmpty(correspondencia.Numero)
                ? Create(correspondencia, doc, ip, user)
                : Update(correspondencia, doc, ip, user);
        }
        /// <summary>
        /// AddCorrespondencia can return the ID of an existing identical row instead of inserting a
        /// new one. In that case this path logs and attaches files against that existing row.
        /// </summary>
        public static Correspondencia Create(Correspondencia correspondencia, InfoFile doc, string ip, string user)
        {
            correspondencia.ID = AddCorrespondencia(correspondencia);

            // The row is read back so that the log and the attachments see the assigned Numero and
            // the resolved lookups, not the caller's values.
            var criada = GetCorrespondenciaByID(correspondencia.ID);

            // The converter never fills Caminhos, so the incoming file paths are copied onto the
            // reloaded model. Without this, SaveAnexos would find nothing to store.
            criada.Caminhos = correspondencia.Caminhos;

            GuardaLogCorrespondenciaCriada(criada, ip, user);

            SaveAnexos(criada, doc, ip, user);

            return criada;
        }

        public static Correspondencia Update(Correspondencia correspondencia, InfoFile doc, string ip, string user)
        {
            // Snapshot of the stored state before the update, used as the "before" side of the log
            // entry. It is null when the ID has no row.
            var obj_tmp = GetCorrespondenciaByID(correspondencia.ID);

            UpdateCorrespondecia(correspondencia);

             // Setting Apagado through Update is a soft delete: the row stays in place with the
             // flag set, and GetCorrespondenciasPorAno and the awaiting-reply queries leave it
             // out.
             if (correspondencia.Apagado)
             {
                 GuardaLogCorrespondenciaApagada(obj_tmp, ip, user);
             }
             else
             {

                 GuardaLogCorrespondenciaEditada(obj_tmp, correspondencia, ip, user);
             }

            // Unlike Create, the caller's object is passed on here, so its Numero and Caminhos
            // come from the request rather than from a reload.
            SaveAnexos(correspondencia, doc, ip, user);

            return correspondencia;
        }

        /// <summary>
        /// Builds a SaidaEditada diff. Number, year and type are always filled. Each field that
        /// changed records its old and new value, while the boolean flags only set an Alterou
        /// marker. Lookups are compared by ID and logged by Designacao or Nome. It does nothing
        /// when there was no stored row to compare against.
        /// </summary>
        internal static void GuardaLogCorrespondenciaEditada(Correspondencia obj_tmp, Correspondencia obj_atual, string ip, string user)
        {
            if (obj_tmp == null) return;

            var saidaEditada = new SaidaEditada();

            saidaEditada.Numero = obj_tmp.Numero;
            saidaEditada.AnoCivil = obj_tmp.AnoCivil;
            saidaEditada.TipoCorrespondencia = obj_tmp.TipoCorrespondencia;

            if (obj_tmp.Assunto != obj_atual.Assunto)
            {
                saidaEditada.Assunto_anterior = obj_tmp.Assunto;
                saidaEditada.Assunto = obj_atual.Assunto;
            }
            // With the null-conditional operator, a lookup that is null on both sides counts as
            // unchanged. A lookup that is null on only one side counts as a change, because a null
            // int? never equals an ID.
            if (obj_tmp.ClassificacaoID?.ID != obj_atual.ClassificacaoID?.ID)
            {
                saidaEditada.ClassificacaoID_anterior = obj_tmp.ClassificacaoID != null ? obj_tmp.ClassificacaoID.Designacao : ClassificacoesService.GetClassificacao(obj_tmp.ClassificacaoID.ID).Designacao;
                saidaEditada.ClassificacaoID = obj_atual.ClassificacaoID?.Designacao;
            }
            if (obj_tmp.Data != obj_atual.Data)
            {
                saidaEditada.Data_anterior = obj_tmp.Data;
                saidaEditada.Data = obj_atual.Data;
            }
            if (obj_tmp.Aguardaresposta != obj_atual.Aguardaresposta)
            {
                saidaEditada.AlterouAguardaResposta = true;
            }
            if (obj_tmp.Confidencial != obj_atual.Confidencial)
            {
                saidaEditada.AlterouConfidencial = true;
            }
            if (obj_tmp.Importante != obj_atual.Importante)
            {
                saidaEditada.AlterouImportante = true;
            }
            if (obj_tmp.RespostaNumeroSaida != obj_atual.RespostaNumeroSaida)
            {
                saidaEditada.NumeroRespostaAssociada_anterior = obj_tmp.RespostaNumeroSaida;
                saidaEditada.NumeroRespostaAssociada = obj_atual.RespostaNumeroSaida;
            }
            if (obj_tmp.Resposta != obj_atual.Resposta)
            {
                saidaEditada.NumeroRespostaAssociada_anterior = obj_tmp.Resposta;
                saidaEditada.NumeroRespostaAssociada = obj_atual.Resposta;
            }
            // A changed Observacao is logged as text only for an "Entrada". For a "Saida" the same
            // change only sets AlterouOficio, as the next check shows.
            if (obj_tmp.Observacao != obj_atual.Observacao && obj_tmp.TipoCorrespondencia == "Entrada")
            {
                saidaEditada.Observacao_anterior = obj_tmp.Observacao;
                saidaEditada.Observacao = obj_atual.Observacao;
            }
            if (obj_tmp.Observacao != obj_atual.Observacao && obj_tmp.TipoCorrespondencia == "Saida")
            {
                saidaEditada.AlterouOficio = true;
            }
            if (obj_tmp.EntidadeID?.ID != obj_atual.EntidadeID?.ID)
            {
                saidaEditada.EntidadeID_anterior = obj_tmp.EntidadeID != null ? obj_tmp.EntidadeID.Designacao : EntidadesService.GetEntidade(obj_tmp.EntidadeID.ID).Designacao;
                saidaEditada.EntidadeID = obj_atual.EntidadeID?.Designacao;
            }
            if (obj_tmp.TipoID?.ID != obj_atual.TipoID?.ID)
            {
                saidaEditada.TipoID_anterior = obj_tmp.TipoID != null ? obj_tmp.TipoID.Designacao : TiposService.GetTipo(obj_tmp.TipoID.ID).Designacao;
                saidaEditada.TipoID = obj_atual.TipoID?.Designacao;
            }
            if (obj_tmp.ResponsavelID?.ID != obj_atual.ResponsavelID?.ID)
            {
                saidaEditada.Responsavel_anterior = obj_tmp.ResponsavelID != null ? obj_tmp.ResponsavelID.Nome : ResponsaveisService.GetResponsavel(obj_tmp.ResponsavelID.ID).Nome;
                saidaEditada.Responsavel = obj_atual.ResponsavelID?.Nome;
            }
            if (obj_tmp.NossaResposta != obj_atual.NossaResposta)
            {
                saidaEditada.NRef_anterior = obj_tmp.NossaResposta;
                saidaEditada.NRef = obj_atual.NossaResposta;
            }
            if (obj_tmp.VossaResposta != obj_atual.VossaResposta)
            {
                saidaEditada.VRef_anterior = obj_tmp.VossaResposta;
                saidaEditada.VRef = obj_atual.VossaResposta;
            }
            // The dates are logged through ToString(), so their text follows the current culture
            // of the server.
            if (obj_tmp.DataResposta != obj_atual.DataResposta)
            {
                saidaEditada.DataRespostaSaida_anterior = obj_tmp.DataResposta.ToString();
                saidaEditada.DataRespostaSaida = obj_atual.DataResposta.ToString();
            }
            if (obj_tmp.DataLimiteResposta != obj_atual.DataLimiteResposta)
            {
                saidaEditada.DataLimiteResposta_anterior = obj_tmp.DataLimiteResposta.ToString();
                saidaEditada.DataLimiteResposta = obj_atual.DataLimiteResposta.ToString();
            }
            if (obj_tmp.Tratamento != obj_atual.Tratamento)
            {
                saidaEditada.Tratamento_anterior = obj_tmp.Tratamento;
                saidaEditada.Tratamento = obj_atual.Tratamento;
            }

            // The model's full type name is stored next to the JSON so that each log row records
            // which kind of event it holds.
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(saidaEditada), saidaEditada.GetType().FullName);
        }

        internal static void GuardaLogCorrespondenciaApagada(Correspondencia obj_tmp, string ip, string user)
        {
            // Only number, year and type are logged, because a soft-deleted row still keeps all
            // its other fields.
            var saidaApagadaNaBd = new SaidaApagadaNaBD()
            {
                AnoCivil = obj_tmp.AnoCivil,
                Numero = obj_tmp.Numero,
                TipoCorrespondencia = obj_tmp.TipoCorrespondencia
            };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(saidaApagadaNaBd), saidaApagadaNaBd.GetType().FullName);
        }

        /// <summary>
        /// Logs a new record with its lookups written as designations. It returns without logging
        /// when the reloaded record is null.
        /// </summary>
        internal static void GuardaLogCorrespondenciaCriada(Correspondencia obj_tmp, string ip, string user)
        {
            if (obj_tmp == null) return;

            var saidaCriada = new SaidaCriada()
            {
                AnoCivil = obj_tmp.AnoCivil,
                Assunto = obj_tmp.Assunto,
                ClassificacaoID = obj_tmp.ClassificacaoID != null ? obj_tmp.ClassificacaoID.Designacao : ClassificacoesService.GetClassificacao(obj_tmp.ClassificacaoID.ID).Designacao,
                Data = obj_tmp.Data,
                EntidadeID = obj_tmp.EntidadeID != null ? obj_tmp.EntidadeID.Designacao : EntidadesService.GetEntidade(obj_tmp.EntidadeID.ID).Designacao,
                Numero = obj_tmp.Numero,
                TipoCorrespondencia = obj_tmp.TipoCorrespondencia,
                TipoID = obj_tmp.TipoID != null ? obj_tmp.TipoID.Designacao : TiposService.GetTipo(obj_tmp.TipoID.ID).Designacao
            };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(saidaCriada), saidaCriada.GetType().FullName);
        }

        /// <summary>
        /// Logs one ordinary file added to a record, identified by the record's number, year and
        /// type plus the file's original name.
        /// </summary>
        internal static void GuardaLogAnexoCriado(Correspondencia obj_tmp, InfoFile ficheiro, string ip, string user)
        {
            var fc = new FicheiroCriado
                     {
                         AnoCivil = obj_tmp.AnoCivil,
                         Numero = obj_tmp.Numero,
                         OriginalName = ficheiro.OriginalName,
                         TipoCorrespondencia = obj_tmp.TipoCorrespondencia
                     };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(fc), fc.GetType().FullName);
        }

        /// <summary>
        /// Logs a generated ofício or fax. The name comes from the stored attachment and the
        /// subject comes from the record.
        /// </summary>
        internal static void GuardaLogOficioCriado(Correspondencia obj_tmp, Correio.ApiDal.Oficios ficheiro, string ip, string user)
        {
            var oc = new OficioCriado
                     {
                         AnoCivil = obj_tmp.AnoCivil,
                         Numero = obj_tmp.Numero,
                         TipoCorrespondencia = obj_tmp.TipoCorrespondencia,
                         Assunto = ficheiro.Assunto,
                         Nome = ficheiro.Nome
                     };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(oc), oc.GetType().FullName);
        }

        /// <summary>
        /// The subject is taken from the record, because the attachment being deleted only supplies
        /// its original name.
        /// </summary>
        internal static void GuardaLogOficioApagado(Correspondencia obj_tmp, InfoFile ficheiro, string ip, string user)
        {
            var oa = new OficioApagado
                     {
                         AnoCivil = obj_tmp.AnoCivil,
                         Numero = obj_tmp.Numero,
                         TipoCorrespondencia = obj_tmp.TipoCorrespondencia,
                         Assunto = obj_tmp.Assunto,
                         Nome = ficheiro.OriginalName
                     };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(oa), oa.GetType().FullName);
        }

        internal static void GuardaLogCorrespondenciaApagadaDefinitivamente(Correspondencia obj_tmp, string ip, string user)
        {
            // A full snapshot is written because the row is about to be removed physically. This
            // entry is the only remaining copy of its subject, references and observation.
            var csa = new SaidaApagada()
            {
                AnoCivil = obj_tmp.AnoCivil,
                Assunto = obj_tmp.Assunto,
                ClassificacaoID = obj_tmp.ClassificacaoID != null ? obj_tmp.ClassificacaoID.Designacao : ClassificacoesService.GetClassificacao(obj_tmp.ClassificacaoID.ID).Designacao,
                Data = obj_tmp.Data,
                EntidadeID = obj_tmp.EntidadeID != null ? obj_tmp.EntidadeID.Designacao : EntidadesService.GetEntidade(obj_tmp.EntidadeID.ID).Designacao,
                Numero = obj_tmp.Numero,
                TipoCorrespondencia = obj_tmp.TipoCorrespondencia,
                TipoID = obj_tmp.TipoID != null ? obj_tmp.TipoID.Designacao : TiposService.GetTipo(obj_tmp.TipoID.ID).Designacao,
                NossaResposta = obj_tmp.NossaResposta,
                Observacao = obj_tmp.Observacao,
                Referencia = obj_tmp.Referencia,
                VossaResposta = obj_tmp.VossaResposta
            };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(csa), csa.GetType().FullName);
        }

        /// <summary>
        /// Returns every row, soft-deleted ones included, fully converted with lookups and
        /// attachments.
        /// </summary>
        public static IEnumerable<Correspondencia> GetCorrespondencias()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<CorrespondenciaDB>());
            }
        }
        /// <summary>
        /// Unlike GetCorrespondencias, this leaves out rows flagged as Apagado.
        /// </summary>
        public static IEnumerable<Correspondencia> GetCorrespondenciasPorAno(int ano)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return ConverterBDParaModel(db.Select<CorrespondenciaDB>(q => q.AnoCivil == ano && !q.Apagado));
            }
        }
        /// <summary>
        /// Numero is stored as text, so the number is compared through its string form. It returns
        /// the first match or null, and does not filter Apagado.
        /// </summary>
        public static Correspondencia GetCorrespondencia(int num, int ano, string tipo)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return
                    ConverterBDParaModel(db.Select<CorrespondenciaDB>(q => q.Numero == num.ToString() &&
                                                                q.AnoCivil == ano &&
                                                                q.TipoCorrespondencia == tipo))
                        .FirstOrDefault();
            }
        }
        /// <summary>
        /// Loads a single row through the batch converter so that its lookups and attachments are
        /// filled in. It returns null when the ID does not exist.
        /// </summary>
        public static Correspondencia GetCorrespondenciaByID(int ID)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var registo = db.FirstOrDefault<CorrespondenciaDB>(x => x.Id == ID);

                if (registo == null) return null;

               return ConverterBDParaModel(new[] { registo}).FirstOrDefault();
            }
        }
        /// <summary>
        /// Entradas that await a reply, minus those already answered. An entrada with Numero "12"
        /// and AnoCivil A is dropped when some saída has Resposta "12" and RespostaDataSaida equal
        /// to A as text.
        /// </summary>
        public static IEnumerable<Correspondencia> GetEntradasAguardarResposta()
        {
            var entradas = GetCorrespondenciasAguardarResposta("Entrada");

            // OrmLite's Select returns a materialized list, so Count() and the later repeated
            // enumeration do not query the database again.
            if (entradas.Count() == 0)
            {
                return ConverterBDParaModel(entradas);
            }

            var saidasAguardarRespostaComRespostaAssociada = GetSaidasComEntradasAssociadas();

            // With no linked saídas there is nothing to subtract, so every awaiting entrada is
            // returned.
            if (saidasAguardarRespostaComRespostaAssociada.Count() == 0)
            {
                return ConverterBDParaModel(entradas);
            }

            var entradasAguardarRespostaSemRespostaAssociada = new List<CorrespondenciaDB>();
            foreach (var entrada in entradas)
            {
                // Checks every saída for each entrada, so the cost grows with the product of the
                // two counts.
                if (!saidasAguardarRespostaComRespostaAssociada.Any(x => x.Resposta == entrada.Numero && x.RespostaDataSaida == entrada.AnoCivil.ToString()))
                {
                    entradasAguardarRespostaSemRespostaAssociada.Add(entrada);
                }
            }

            return ConverterBDParaModel(entradasAguardarRespostaSemRespostaAssociada);
        }
        /// <summary>
        /// Mirror of GetEntradasAguardarResposta. It drops a saída when some entrada has
        /// RespostaNumeroSaida equal to its Numero and RespostaDataSaida equal to its year as text.
        /// </summary>
        public static IEnumerable<Correspondencia> GetSaidasAguardarResposta()
        {
            var saidas = GetCorrespondenciasAguardarResposta("Saida");

            if (saidas.Count() == 0)
            {
                return ConverterBDParaModel(saidas);
            }

            var entradasAguardarRespostaComRespostaAssociada = GetEntradasComSaidasAssociadas();

            if (entradasAguardarRespostaComRespostaAssociada.Count() == 0)
            {
                return ConverterBDParaModel(saidas);
            }

            var saidasAguardarRespostaSemRespostaAssociada = new List<CorrespondenciaDB>();
            foreach (var saida in saidas)
            {
                if (!entradasAguardarRespostaComRespostaAssociada.Any(x => x.RespostaNumeroSaida == saida.Numero && x.RespostaDataSaida == saida.AnoCivil.ToString()))
                {
                    saidasAguardarRespostaSemRespostaAssociada.Add(saida);
                }
            }

            return ConverterBDParaModel(saidasAguardarRespostaSemRespostaAssociada);
        }

        #endregion

        #region METODOS PRIVADOS

        /// <summary>
        /// Rows of the given type that have AguardaResposta set and Apagado cleared. The list is
        /// fully read before the connection is disposed.
        /// </summary>
        private static IEnumerable<CorrespondenciaDB> GetCorrespondenciasAguardarResposta(string tipoCorrespondencia)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return
                    db.Select<CorrespondenciaDB>(
                        q =>
                        q.AguardaResposta == true && q.TipoCorrespondencia == tipoCorrespondencia && q.Apagado == false);

            }
        }

        /// <summary>
        /// Every saída whose trimmed Resposta is not empty, whatever its Apagado or AguardaResposta
        /// flags.
        /// </summary>
        private static IEnumerable<CorrespondenciaDB> GetSaidasComEntradasAssociadas()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return
                    db.Select<CorrespondenciaDB>(
                        q =>
                        q.Resposta.Trim() != "" && q.TipoCorrespondencia == "Saida");
            }
        }
        /// <summary>
        /// Every entrada whose trimmed RespostaNumeroSaida is not empty, whatever its Apagado or
        /// AguardaResposta flags.
        /// </summary>
        private static IEnumerable<CorrespondenciaDB> GetEntradasComSaidasAssociadas()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return
                    db.Select<CorrespondenciaDB>(
                        q =>
                        q.RespostaNumeroSaida.Trim() != "" && q.TipoCorrespondencia == "Entrada");
            }
        }

        /// <summary>
        /// Converts the model and looks for an existing row with the same field values. It returns
        /// that row's ID or -1.
        /// </summary>
        internal static int GetCorrespondenciaID(Correspondencia obj)
        {
            return GetCorrespondenciaID(ConverterModelParaBD(obj));
        }
        /// <summary>
        /// Matches on every stored column except Id, Numero, the three reply dates and Tratamento.
        /// Two records that differ only in those columns therefore count as the same record.
        /// </summary>
        internal static int GetCorrespondenciaID(CorrespondenciaDB obj)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                List<CorrespondenciaDB> q = db.Where<CorrespondenciaDB>(c => c.AguardaResposta == obj.AguardaResposta &&
                                                       c.Assunto == obj.Assunto &&
                                                       c.Observacao == obj.Observacao &&
                                                       c.Confidencial == obj.Confidencial &&
                                                       c.Data == obj.Data &&
                                                       c.AnoCivil == obj.AnoCivil &&
                                                       c.Resposta == obj.Resposta &&
                                                       c.Importante == obj.Importante &&
                                                       c.RespostaNumeroSaida == obj.RespostaNumeroSaida &&
                                                       c.RespostaDataSaida == obj.RespostaDataSaida &&
                                                       c.Referencia == obj.Referencia &&
                                                       c.TipoCorrespondencia == obj.TipoCorrespondencia &&
                                                       c.ClassificacaoID == obj.ClassificacaoID &&
                                                       c.EntidadeID == obj.EntidadeID &&
                                                       c.TipoID == obj.TipoID &&
                                                       c.ResponsavelID == obj.ResponsavelID &&
                                                       c.VossaResposta == obj.VossaResposta &&
                                                       c.NossaResposta == obj.NossaResposta &&
                                                       c.Apagado == obj.Apagado &&
                                                       c.FormatoDoc == obj.FormatoDoc &&
                                                       c.Ccs == obj.Ccs &&
                                                       c.OficioID == obj.OficioID);

                // When several rows match, the one with the highest Id wins. With no match, -1 is
                // returned.
                if (q.Count > 0)
                {
                    return q.OrderBy(x => x.Id).Last().Id;
                }
                return -1;

            }
        }

        /// <summary>
        /// Years that have at least one row, soft-deleted rows included.
        /// </summary>
        public static IEnumerable<int> GetAnosCorrespondencias()
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                return db.Query<int>("SELECT DISTINCT AnoCivil FROM Correspondencia;");
            }
        }
        /// <summary>
        /// Creates a row and returns its ID, or returns the ID of an identical existing row without
        /// inserting anything. The Numero set here is replaced before any insert.
        /// </summary>
        internal static int AddCorrespondencia(Correspondencia Obj)
        {
            var now = DateTime.Now;
            Obj.Numero = "0";

            // Reply dates that fail HasAcceptableDate are set to the current time, on the caller's
            // object as well.
            if (!Obj.DataLimiteResposta.HasAcceptableDate())
                Obj.DataLimiteResposta = now;

            if (!Obj.DataVossaResposta.HasAcceptableDate())
                Obj.DataVossaResposta = now;

            if (!Obj.DataResposta.HasAcceptableDate())
                Obj.DataResposta = now;

            var corresp = ConverterModelParaBD(Obj);

            // Duplicate check. Numero, Id and the reply dates are not part of the match, so the
            // values just set do not stop a resubmitted record from being found.
            var id = GetCorrespondenciaID(corresp);

            if (id < 0)
            {
                // The number is taken from GetNextNumber for this type and year only when a new
                // row is really inserted.
                corresp.Numero = GetNextNumber(Obj.TipoCorrespondencia, Obj.AnoCivil);                
                
                using (var db = DataConfig.dbFactory.OpenDbConnection())
                {
                    db.Insert(corresp);
                    // GetLastInsertId reads the identity created by the insert on this same
                    // connection.
                    return (int)db.GetLastInsertId();
                }
            }

            return id;
        }
        /// <summary>
        /// Import path that inserts the model as given, with no numbering, no date defaults and no
        /// duplicate check.
        /// </summary>
        internal static int AddCorrespondenciaImportacao(Correspondencia Obj)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Insert(ConverterModelParaBD(Obj));

                return (int)db.GetLastInsertId();
            }
        }
        /// <summary>
        /// OrmLite's Update matches on the primary key, so Obj.ID decides which row is overwritten.
        /// Every mapped column is replaced.
        /// </summary>
        internal static void UpdateCorrespondecia(Correspondencia Obj)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                db.Update(ConverterModelParaBD(Obj));
            }
        }

        internal static void DeleteCorrespondencia(int id)
        {
            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                // The row and its attachment rows are removed by two separate deletes on the same
                // connection.
                db.Delete<CorrespondenciaDB>(q => q.Id == id);
                db.Delete<FicheiroDB>(q => q.CorrespondenciaID == id);

            }
        }

        /// <summary>
        /// A record may be deleted only if it exists, has no link of its own, and no record of the
        /// other type points back to it. For example, saída 7 with AnoCivil A is blocked while an
        /// entrada has RespostaNumeroSaida "7" and RespostaDataSaida equal to A as text.
        /// </summary>
        public static bool CanDeleteCorrespondencia(int ID)
        {
            var corresp = GetCorrespondenciaByID(ID);
            if (corresp == null || !string.IsNullOrWhiteSpace(corresp.Resposta) || !string.IsNullOrWhiteSpace(corresp.RespostaNumeroSaida))
            {
                return false;
            }

            using (var db = DataConfig.dbFactory.OpenDbConnection())
            {
                var count = db.Count<CorrespondenciaDB>(q => (q.RespostaDataSaida == corresp.AnoCivil.ToString() && q.TipoCorrespondencia != corresp.TipoCorrespondencia &&
                                                              ((q.TipoCorrespondencia == "Entrada" && q.RespostaNumeroSaida == corresp.Numero) || (q.TipoCorrespondencia == "Saida" && q.Resposta == corresp.Numero))));
                return count == 0;
            }
        }

        /// <summary>
        /// Builds one model from a row and lookups the caller has already resolved. A null file
        /// list becomes an empty array, so Ficheiros is never null.
        /// </summary>
        private static Correspondencia ConverterBDParaModel(CorrespondenciaDB Obj, Classificacao Classificacao = null, Tipo Tipo = null, Entidade Entidade = null, Responsavel Responsavel = null, Oficios Oficio = null, IEnumerable<InfoFile> Ficheiros = null)
        {
            if (Obj == null) return null;

            if (Ficheiros == null) Ficheiros = new List<InfoFile>();

            return new Correspondencia
            {
                Aguardaresposta = Obj.AguardaResposta,
                Assunto = Obj.Assunto,
                Observacao = Obj.Observacao,
                ID = Obj.Id,
                ClassificacaoID = Classificacao,
                ResponsavelID = Responsavel,
                Confidencial = Obj.Confidencial,
                EntidadeID = Entidade,
                Data = Obj.Data,
                Importante = Obj.Importante,
                Numero = Obj.Numero,
                Referencia = Obj.Referencia,
                TipoID = Tipo,
                TipoCorrespondencia = Obj.TipoCorrespondencia,
                Ficheiros = Ficheiros.ToArray(),
                AnoCivil = Obj.AnoCivil,
                Resposta = Obj.Resposta,
                DataLimiteResposta = Obj.DataLimiteResposta,
                DataResposta = Obj.DataResposta,
                DataVossaResposta = Obj.DataVossaResposta,
                RespostaDataSaida = Obj.RespostaDataSaida,
                RespostaNumeroSaida = Obj.RespostaNumeroSaida,
                NossaResposta = Obj.NossaResposta,
                VossaResposta = Obj.VossaResposta,
                Apagado = Obj.Apagado,
                FormatoDoc = Obj.FormatoDoc,
                Ccs = Obj.Ccs,
                OficioID = Oficio,
                Tratamento = Obj.Tratamento
            };
        }
        /// <summary>
        /// Batch converter: it gathers the related IDs, fetches each kind of lookup once as a
        /// dictionary, then builds the models in input order. An empty or missing input gives an
        /// empty list.
        /// </summary>
        private static IEnumerable<Correspondencia> ConverterBDParaModel(IEnumerable<CorrespondenciaDB> Objs)
        {
            var lObjs = new List<Correspondencia>();

            if (!Objs.HasItems()) return lObjs;

            var idsCorrespondencias = new ConcurrentBag<int>();
            var idsClassificacoes = new ConcurrentBag<int>();
            var idsEntidades = new ConcurrentBag<int>();
            var idsTipos = new ConcurrentBag<int>();
            var idsResponsaveis = new ConcurrentBag<int>();
            var idsOficios = new ConcurrentBag<int>();

            // The parallel loop only collects IDs. Their order does not matter, because each bag
            // is filtered and deduplicated before use.
            Parallel.ForEach(Objs, obj =>
            {
                idsCorrespondencias.Add(obj.Id);
                idsClassificacoes.Add(obj.ClassificacaoID);
                idsEntidades.Add(obj.EntidadeID);
                idsTipos.Add(obj.TipoID);
                idsResponsaveis.Add(obj.ResponsavelID);
                idsOficios.Add(obj.OficioID);
            }
            );

            // ID 0 means "not set" in ConverterModelParaBD, so zeros are dropped before the
            // lookups are fetched.
            var classificacoes = ClassificacoesService.GetHashClassificacoes(idsClassificacoes.Where(x => x != 0).Distinct());
            var entidades = EntidadesService.GetHashEntidades(idsEntidades.Where(x => x != 0).Distinct());
            var tipos = TiposService.GetHashTipos(idsTipos.Where(x => x != 0).Distinct());
            // The responsáveis lookup is given the entidades dictionary that was already loaded.
            var responsaveis = ResponsaveisService.GetHashResponsaveis(idsResponsaveis.Where(x => x != 0).Distinct(), entidades);
            var oficios = OficiosService.GetHashOficios(idsOficios.Where(x => x != 0).Distinct());
            var ficheiros = AnexosService.GetHashAnexos(idsCorrespondencias);
            foreach (var bd in Objs)
            {
                // A missing classification, entity, responsável or type becomes an empty object.
                // Oficio stays null, and missing files turn into an empty array.
                var ClassificacaoM = classificacoes.ContainsKey(bd.ClassificacaoID) ? classificacoes[bd.ClassificacaoID] : new Classificacao();
                var EntidadeM = entidades.ContainsKey(bd.EntidadeID) ? entidades[bd.EntidadeID] : new Entidade();
                var ResponsavelM = responsaveis.ContainsKey(bd.ResponsavelID) ? responsaveis[bd.ResponsavelID] : new Responsavel();
                var TipoM = tipos.ContainsKey(bd.TipoID) ? tipos[bd.TipoID] : new Tipo();
                var OficioM = oficios.ContainsKey(bd.OficioID) ? oficios[bd.OficioID] : null;
                var FicheirosM = ficheiros.ContainsKey(bd.Id) ? ficheiros[bd.Id] : null;

                lObjs.Add(ConverterBDParaModel(
                   bd,
                   ClassificacaoM,
                   TipoM,
                   EntidadeM,
                   ResponsavelM,
                   OficioM,
                   FicheirosM));
            }
            return lObjs;
        }
        /// <summary>
        /// Maps a model to a row. Null lookups are stored as ID 0, and a null Resposta is stored as
        /// an empty string so the trimmed-emptiness checks above see it as unset.
        /// </summary>
        private static CorrespondenciaDB ConverterModelParaBD(Correspondencia Obj)
        {
            if (Obj == null) return null;

            return new CorrespondenciaDB
                       {
                           Id = Obj.ID,
                           AguardaResposta = Obj.Aguardaresposta,
                           Assunto = Obj.Assunto,
                           Observacao = Obj.Observacao,
                           ClassificacaoID = Obj.ClassificacaoID != null ? Obj.ClassificacaoID.ID : 0,
                           Confidencial = Obj.Confidencial,
                           Data = Obj.Data,
                           EntidadeID = Obj.EntidadeID != null ? Obj.EntidadeID.ID : 0,
                           Importante = Obj.Importante,
                           Numero = Obj.Numero,
                           AnoCivil = Obj.AnoCivil,
                           Resposta = Obj.Resposta ?? "",
                           Referencia = Obj.Referencia,
                           TipoCorrespondencia = Obj.TipoCorrespondencia,
                           TipoID = Obj.TipoID != null ? Obj.TipoID.ID : 0,
                           ResponsavelID = Obj.ResponsavelID != null ? Obj.ResponsavelID.ID : 0,
                           DataLimiteResposta = Obj.DataLimiteResposta,
                           DataResposta = Obj.DataResposta,
                           DataVossaResposta = Obj.DataVossaResposta,
                           RespostaDataSaida = Obj.RespostaDataSaida,
                           VossaResposta = Obj.VossaResposta,
                           NossaResposta = Obj.NossaResposta,
                           RespostaNumeroSaida = Obj.RespostaNumeroSaida,
                           Apagado = Obj.Apagado,
                           FormatoDoc = Obj.FormatoDoc,
                           Ccs = Obj.Ccs,
                           OficioID = Obj.OficioID != null ? Obj.OficioID.ID : 0,
                           Tratamento = Obj.Tratamento
                       };
        }
        /// <summary>
        /// The conversion runs in parallel into a ConcurrentBag, so the output order does not
        /// follow the input. An empty or missing input gives an empty bag.
        /// </summary>
        private static IEnumerable<CorrespondenciaDB> ConverterModelParaBD(IEnumerable<Correspondencia> Objs)
        {
            var lObjs = new ConcurrentBag<CorrespondenciaDB>();

            if (!Objs.HasItems()) return lObjs;

            Parallel.ForEach(Objs, Obj => lObjs.Add(ConverterModelParaBD(Obj)));

            return lObjs;
        }

        #endregion
    }
}
