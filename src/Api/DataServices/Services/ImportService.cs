/*
 * Imports spreadsheet files into the correspondence store. Import picks one of four importers by
 * the Importacoes value. Each importer opens the stream with ExcelDataReader, takes the first
 * sheet, checks its second row against the model's FieldsHeader and treats every later row as
 * data. Existing records are loaded once into in-memory lists, and each newly saved record is
 * appended to its list, so duplicates are caught both against the store and within the same file.
 * Most row problems only append a "linha N" line to a running message, which comes back inside a
 * valid result. A failed open, a header mismatch or an unexpected exception returns a not-valid
 * result instead, and every insert is logged to LogService with the caller's ip and user.
 */
using Correio.Api.Enums;
using Correio.Api.Models;
using Correio.Api.Models.Logs_Models;
using ExcelDataReader;
using ServiceStack.Text;
using System.IO;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace Correio.Api.DataServices.Services
{
    /// <summary>
    /// Every member is static, and all working state lives in the locals of the running import.
    /// </summary>
    public class ImportService
    {
        /// <summary>
        /// An Importacoes value with no importer returns a not-valid result without reading the
        /// stream.
        /// </summary>
        public static ValidationResult Import(Importacoes tipo, Stream stream, string ip, string user)
        {
            switch (tipo)
            {
                case Importacoes.ImportacaoTipos:
                    return ImportaTipos(stream, ip, user);
                case Importacoes.ImportacaoClassificacoes:
                    return ImportaClassificacoes(stream, ip, user);
                case Importacoes.ImportacaoEntidades:
                    return ImportaEntidades(stream, ip, user);
                case Importacoes.Import:
                    return ImportaCorrespondencias(stream, ip, user);
                default:
                    return ValidationResult.NotValidResult("Nada a importar.");
            }
        }
        /// <summary>
        /// Reads columns 0 to 18 in a fixed order: 0 TipoCorrespondencia, 1 Numero, 2 date, 3 time,
        /// 4 Referencia, 5 Assunto, 6 classification, 7 entity, 8 type, 9 to 11 yes/no flags, 12
        /// AnoCivil, 13 Resposta, 14 RespostaNumeroSaida, 15 DataLimiteResposta, 16
        /// DataVossaResposta, 17 VossaResposta, 18 NossaResposta. The classification, entity and
        /// type named in a row must already exist. Checks run in order, and the first one that
        /// fails ends that row with one message.
        /// </summary>
        public static ValidationResult ImportaCorrespondencias(Stream stream, string ip, string user)
        {
            // An empty or missing stream is rejected before any lookup lists are loaded.
            if (stream == null || stream.Length == 0)
            {
                return ValidationResult.NotValidResult("Não indicou o ficheiro a importar.");
            }

            var CabecalhoEsperado = Correspondencia.FieldsHeader();

            IExcelDataReader reader;

            // The lookups are loaded once for the whole file. Only the correspondence list is
            // materialised, because saved rows are added to it as the loop runs.
            var ClassificacaoesExistentes = ClassificacoesService.GetClassificacoes();
            var EntidadesExistentes = EntidadesService.GetEntidades();
            var TiposExistentes = TiposService.GetTipos();
            var CorrespondenciaExistentes = CorrespondenciaService.GetCorrespondencias().ToList();

            try
            {
                // Rewinds the stream in case the caller has already read from it. The other
                // importers read from wherever the stream stands.
                stream.Position = 0;
                reader = ExcelReaderFactory.CreateReader(stream);
            }
            catch
            {
                return ValidationResult.NotValidResult("Não foi possível abrir o ficheiro.");
            }

            // Starts empty, but ValidaColunasFicheiro replaces it with null when the header is
            // correct. Row messages are then appended to null, which string concatenation treats
            // as empty, and the final IsNullOrEmpty test detects the case where no row produced
            // any text.
            string mensagem = string.Empty;

            try
            {
                // AsDataSet loads the whole first worksheet. Row 0 is the sheet's first row, which
                // is expected to be empty, row 1 is the header, and data starts at row 2.
                var SheetActiva = reader.AsDataSet().Tables[0];


                mensagem = ValidaColunasFicheiro(SheetActiva.Rows[1], CabecalhoEsperado);

                if (mensagem != null)
                {
                    reader.Close();
                    return ValidationResult.NotValidResult(mensagem);
                }

                // i is zero-based, and messages report i + 1, the row number the spreadsheet
                // shows. For example, i = 2 is reported as "linha 3".
                for (int i = 2; i < SheetActiva.Rows.Count; i++)
                {
                    var row = SheetActiva.Rows[i];
                    // Rows whose first cell is empty or DBNull are skipped without a message, so
                    // trailing blank rows pass.
                    if ((row[0] == DBNull.Value ? "" : row[0].ToString()) != "")
                    {
                        if (row[12].ToString() == "")
                        {
                            mensagem += "linha " + (i + 1) + ": Falta preencher ano civil.\r\n";
                            continue;
                        }

                        // This is an exact, case-sensitive match, so "saida" is rejected here even
                        // though the normalisation further down compares in lower case.
                        if (row[0].ToString() != "Saida" && row[0].ToString() != "Entrada")
                        {
                            mensagem += "linha " + (i + 1) + ": O tipo de correspondência deve ser do tipo 'Saida' ou 'Entrada' com letra maiúscula no ínicio.\r\n";
                            continue;
                        }

                        if (row[1].ToString() == "")
                        {
                            mensagem += "linha " + (i + 1) + ": Insira um número para o registo.\r\n";
                            continue;
                        }


                        // Tests the boxed cell type, not its text, so a number typed as text is
                        // rejected. A numeric cell such as 12.0 later becomes "12" through
                        // ToString, and that text is what Numero stores and what the duplicate
                        // check compares.
                        if (!(row[1] is int) && !(row[1] is double))
                        {
                            mensagem += "linha " + (i + 1) + ": Insira um número válido para o registo.\r\n";
                            continue;
                        }

                        // Year text such as "12.5" or "abc" fails here, so the Int32.Parse calls
                        // further down only see parsable text.
                        if (!Int32.TryParse(row[12].ToString(), out _))
                        {
                            mensagem += "linha " + (i + 1) + ": Insira um ano civil válido.\r\n";
                            continue;
                        }

                        // The duplicate key is the Numero text together with AnoCivil and
                        // TipoCorrespondencia. The list also holds rows saved earlier in this run,
                        // so a repeated line in the same file is reported here.
                        if (CorrespondenciaExistentes.Any(x => x.Numero == row[1].ToString() && x.AnoCivil == Int32.Parse(row[12].ToString()) && x.TipoCorrespondencia == row[0].ToString()))
                        {
                            mensagem += "linha " + (i + 1) + ": O registo de " + row[0].ToString() + " com o número " + row[1].ToString() + " de " + row[12].ToString() + " já existe.\r\n";
                            continue;
                        }

                        //Data 
                        DateTime Data;
                        // Starts at DateTime's zero value, midnight. An empty time cell therefore
                        // leaves Data's own time unchanged.
                        DateTime Hora = new DateTime();
                        DateTime DataLimiteResposta;
                        DateTime DataVossaResposta;

                        try
                        {
                            // Each date cell is first converted as a DateTime, which covers
                            // date-formatted cells and date text. If that fails, the cell is read
                            // as an OLE Automation serial number. An exception in the fallback
                            // reaches the outer catch, and the row is reported as having an
                            // invalid date.
                            try
                            {
                                Data = Convert.ToDateTime(row[2]);
                            }
                            catch
                            {
                                Data = DateTime.FromOADate(Convert.ToDouble(row[2]));
                            }


                            if (row[3].ToString().Length != 0)
                            {
                                try
                                {
                                    Hora = Convert.ToDateTime(row[3]);
                                }
                                catch
                                {
                                    // A time stored as a fraction of a day converts here:
                                    // Convert.ToDateTime rejects a double, and FromOADate(0.5)
                                    // gives 12:00.
                                    Hora = DateTime.FromOADate(Convert.ToDouble(row[3]));
                                }
                            }



                            // Only the hour and minute are merged onto the date, and seconds
                            // become 0. A time of exactly 00:00 cannot be told apart from an empty
                            // cell, so Data is left as it is.
                            if (Hora.Hour > 0 || Hora.Minute > 0)
                            {
                                Data = new DateTime(Data.Year, Data.Month, Data.Day, Hora.Hour, Hora.Minute, 0);
                            }
                        }
                        catch
                        {
                            mensagem += "linha " + (i + 1) + ": A data do registo encontra-se num formato inválido.\r\n";
                            continue;
                        }

                        //DataLimiteResposta
                        Object DLR = row[15];
                        try
                        {
                        // An empty cell has empty text, because DBNull's ToString is empty, so it
                        // falls back to today's date rather than failing.
                        if (DLR.ToString().Length != 0)
                        {
                                try
                                {
                                    DataLimiteResposta = Convert.ToDateTime(DLR);
                                }
                                catch
                                {
                                    DataLimiteResposta = DateTime.FromOADate(Convert.ToDouble(DLR));
                                }

                            }
                            else
                            {
                                // Rows without a reply deadline get the import day as their
                                // DataLimiteResposta.
                                DataLimiteResposta = DateTime.Today;
                            }
                        }
                        catch
                        {
                            mensagem += "linha " + (i + 1) + ": A DataLimiteResposta do registo encontra-se num formato inválido.\r\n";
                            continue;
                        }

                        //DataVossaResposta
                        Object DVR = row[16];
                        try
                        {
                            // Uses the same rules as DataLimiteResposta: the date conversion, then
                            // the serial-number fallback, then today when the cell is empty.
                            if (DVR.ToString().Length != 0)
                        {
                                try
                                {
                                    DataVossaResposta = Convert.ToDateTime(DVR);
                                }
                                catch
                                {
                                    DataVossaResposta = DateTime.FromOADate(Convert.ToDouble(DVR));
                                }

                            }
                            else
                            {
                                DataVossaResposta = DateTime.Today;
                            }
                        }
                        catch
                        {
                            mensagem += "linha " + (i + 1) + ": A DataVossaResposta do registo encontra-se num formato inválido.\r\n";
                            continue;
                        }



                        // Writes the canonical spelling back into the DataRow, because the
                        // Correspondencia built below reads TipoCorrespondencia from row[0].
                        if (row[0].ToString().ToLower() == "saida")
                        {
                            row[0] = "Saida";
                        }
                        else
                        {
                            if (row[0].ToString().ToLower() == "entrada")
                            {
                                row[0] = "Entrada";
                            }
                            else
                            {
                                mensagem += "linha " + (i + 1) + ": O tipo de correspondência encontra-se mal escrito.Deve ser Saida ou Entrada.\r\n";
                                continue;
                            }
                        }


                        // The lookup ignores case on Designacao, so "abc" finds a stored "ABC". If
                        // several stored names differ only in case, the first one wins.
                        Classificacao ClassificacaoExistente = ClassificacaoesExistentes.FirstOrDefault(x => x.Designacao.ToLower() == row[6].ToString().ToLower());
                        if (ClassificacaoExistente == null)
                        {
                            mensagem += "linha " + (i + 1) + ": A Classificação '" + row[6].ToString() + "' não está criada no programa. Por favor, crie primeiro e depois importe.\r\n";
                            continue;
                        }

                        // Entities and types follow the same rule as classifications: a missing
                        // name ends the row and asks for the record to be created first.
                        Entidade EntidadeExistente = EntidadesExistentes.FirstOrDefault(x => x.Designacao.ToLower() == row[7].ToString().ToLower());
                        if (EntidadeExistente == null)
                        {
                            mensagem += "linha " + (i + 1) + ": A Entidade '" + row[7].ToString() + "' não está criada no programa. Por favor, crie primeiro e depois importe.\r\n";
                            continue;
                        }

                        Tipo TipoExistente = TiposExistentes.FirstOrDefault(x => x.Designacao.ToLower() == row[8].ToString().ToLower());
                        if (TipoExistente == null)
                        {
                            mensagem += "linha " + (i + 1) + ": O Tipo '" + row[8].ToString() + "' não está criado no programa. Por favor crie, primeiro e depois importe.\r\n";
                            continue;
                        }



                        try
                        {
                            // Columns 9 to 11 are true only for the text SIM, in any case.
                            // Anything else, including an empty cell, gives false. DataResposta is
                            // always today and RespostaDataSaida is always empty, whatever the
                            // file holds.
                            var Corresp = new Correspondencia()
                            {
                                TipoCorrespondencia = row[0].ToString(),
                                Numero = row[1].ToString(),
                                Data = Data,
                                Referencia = row[4].ToString(),
                                Assunto = row[5].ToString(),
                                ClassificacaoID = ClassificacaoExistente,
                                EntidadeID = EntidadeExistente,
                                TipoID = TipoExistente,
                                Importante = row[9].ToString().ToUpper() == "SIM",
                                Aguardaresposta = row[10].ToString().ToUpper() == "SIM",
                                Confidencial = row[11].ToString().ToUpper() == "SIM",
                                AnoCivil = Int32.Parse(row[12].ToString()),
                                Apagado = false,
                                Resposta = row[13].ToString(),
                                DataResposta = DateTime.Today,
                                RespostaNumeroSaida = row[14].ToString(),
                                DataLimiteResposta = DataLimiteResposta,
                                RespostaDataSaida = "",
                                DataVossaResposta = DataVossaResposta,
                                VossaResposta = row[17].ToString(),
                                NossaResposta = row[18].ToString()
                            };


                            // The log entry is written before the insert, so an insert that throws
                            // still leaves its log entry behind.
                            GuardaLogImportacaoRegistos(Corresp, ip, user);

                            CorrespondenciaService.AddCorrespondenciaImportacao(Corresp);

                            // Adding the saved record to the in-memory list lets the duplicate
                            // check see it for later rows of the same file.
                            CorrespondenciaExistentes.Add(Corresp);
                            mensagem += "linha " + (i + 1) + ": Registo com nº/ano:" + row[1] + "/" + row[12]  + " criado com sucesso!\r\n";
                        }
                        catch
                        {
                            // A failure while building, logging or saving stops the whole import.
                            // Nothing here reverts rows saved before it, and the returned text
                            // still lists them as created.
                            return ValidationResult.NotValidResult(mensagem + "Verifique as regras de importação e verifique se cumpre todos os requisitos.");
                        }
                    }
                }
            }
            catch
            {
                // Any other exception lands here, such as a missing header row or a sheet with
                // fewer than 19 columns. It returns this fixed layout message, and the per-row
                // text built so far is dropped.
                return ValidationResult.NotValidResult("A primeira linha do ficheiro deve estar vazia, a segunda linha deve ser o titulo e a partir da terceira devem estar os dados.");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            // Non-empty text still comes back as a valid result, even though it can mix row
            // failures with successes, so callers have to read it. The marker string is returned
            // only when no row added any text.
            if (!string.IsNullOrEmpty(mensagem))
                return ValidationResult.ValidResult(mensagem);
            return ValidationResult.ValidResult("****ImportacaoCompletaCsucesso***");

        }

        /// <summary>
        /// Columns 0 to 9 map to Designacao, Morada, CodigoPostal, CodigoPostalLocalidade, Email,
        /// NIF, Telefone, Telemovel, Fax and Tratamento. Columns past the header hold Responsavel
        /// name and observation pairs. A row whose name already exists is compared with the stored
        /// entity, and possibly reactivated, instead of being inserted.
        /// </summary>
        public static ValidationResult ImportaEntidades(Stream stream, string ip, string user)
        {

            if (stream == null || stream.Length == 0)
            {
                return ValidationResult.NotValidResult("Não indicou o ficheiro a importar.");
            }

            var CabecalhoEntidade = Entidade.FieldsHeader();
            string mensagem = null;


            IExcelDataReader reader = null;
            var EntidadesExistentes = EntidadesService.GetEntidades().ToList();
            Entidade ObjEntidadeInserir = null;

            try
            {
                reader = ExcelReaderFactory.CreateReader(stream);
            }
            catch
            {
                return ValidationResult.NotValidResult("Não foi possível abrir o ficheiro");
            }


            mensagem = null;

            try
            {
                var SheetActiva = reader.AsDataSet().Tables[0];

                SheetActiva.AcceptChanges();
                // Unlike the correspondence import, this one returns straight away on a bad
                // header. The reader is still closed by the finally block.
                mensagem = ValidaColunasFicheiro(SheetActiva.Rows[1], CabecalhoEntidade);
                if (mensagem != null)
                    return ValidationResult.NotValidResult(mensagem);

                // The columns beyond the header are read as pairs. For example, a 10-name header
                // on a 15-column sheet gives (15 - 10) / 2 = 2 pairs, and the odd last column is
                // ignored.
                int totalResponsaveis = (SheetActiva.Rows[1].Table.Columns.Count - CabecalhoEntidade.Count()) / 2;
                for (int i = 2; i < SheetActiva.Rows.Count; i++)
                {
                    var row = SheetActiva.Rows[i];
                    if (row[0] != DBNull.Value)
                    {
                        // Columns 1 to 3 are required. Only DBNull counts as missing, so a cell
                        // holding empty text passes.
                        if (row[1] == DBNull.Value || row[2] == DBNull.Value || row[3] == DBNull.Value)
                        {
                            mensagem += "linha " + (i + 1) + ": Falta preencher um dos seguintes campos: Nome,Morada,CP e Localidade.\r\n";
                            continue;
                        }

                        if (row[2] != DBNull.Value)
                        {
                            var codigoPostal = row[2].ToString();
                            // Expects the NNNN-NNN postal form. "1000-001" passes, "1000001" fails
                            // the length test, and "1000 001" fails the dash test.
                            if (codigoPostal.Length != 8)
                            {
                                mensagem += "linha " + (i + 1) + ": Código Postal com formato inválido.\r\n";
                                continue;
                            }
                            var letra = codigoPostal.Substring(4, 1);
                            var cp4 = codigoPostal.Substring(0, 4);
                            var cp3 = codigoPostal.Substring(5, 3);

                            int t;
                            if (!int.TryParse(cp4, out t) || letra != "-" || !int.TryParse(cp3, out t))
                            {
                                mensagem += "linha " + (i + 1) + ": O formato do codigo postal deve ser segundo o adotado em Portugal (ex:1111-111).\r\n";
                                continue;
                            }
                        }








                        var responsaveis = new List<Responsavel>();
                        int colunaResponsavel = CabecalhoEntidade.Count();
                        // A pair is taken only when its name cell is filled; an empty observation
                        // becomes "". colunaResponsavel moves on by 2 either way, so the pairs
                        // stay aligned.
                        for (int k = 0; k < totalResponsaveis; k++)
                        {
                            if (row[colunaResponsavel] != DBNull.Value)
                            {
                                
                                string  NomeResponsaveal = row[colunaResponsavel].ToString();
                                string ObsResponsaveal = row[colunaResponsavel + 1].ToString();
                                responsaveis.Add(new Responsavel { Nome = NomeResponsaveal, Observacao = ObsResponsaveal });
                            }
                            colunaResponsavel = colunaResponsavel + 2;
                        }




                        if (row[3] == DBNull.Value )
                        {
                            mensagem += "linha " + (i + 1) + ": Falta preencher a localidade do código postal.\r\n";
                            continue;
                        }

                        // The name match ignores case and includes entities saved earlier in this
                        // run, so a name repeated in the file takes the existing-entity path.
                        var EntidadeExistente = EntidadesExistentes.FirstOrDefault(x => x.Designacao.ToLower() == row[0].ToString().ToLower());

                        if(EntidadeExistente != null)
                        {
                            
                            // The helper may update and reactivate the stored entity. It returns
                            // the message with this row's result appended, and the row is never
                            // inserted.
                            mensagem = ValidacaoObjetosExistentesEmSistema(EntidadeExistente, row, mensagem, i, responsaveis);
                            continue;
                        }


                        int ID_Entidade = 0;
                        try
                        {
                            ObjEntidadeInserir = new Entidade()
                            {
                                Designacao = row[0].ToString(),
                                Morada = row[1].ToString(),
                                Telefone = row[6].ToString(),
                                Telemovel = row[7].ToString(),
                                Email = row[4].ToString(),
                                Fax = row[8].ToString(),
                                CodigoPostal = row[2].ToString(),
                                CodigoPostalLocalidade = row[3].ToString(),
                                NIF = row[5].ToString(),
                                Tratamento = row[9].ToString(),
                                Apagado = false
                            };

                            // The entity is saved first because the ID returned by AddEntidade is
                            // what links the responsaveis added below.
                            ID_Entidade = EntidadesService.AddEntidade(ObjEntidadeInserir);
                            EntidadesExistentes.Add(ObjEntidadeInserir);
                            mensagem += "linha " + (i+1) + ":Entidade " + row[0].ToString() + " criada !\r\n";
                        }
                        catch
                        {
                            return ValidationResult.NotValidResult(mensagem + "Verifique as regras de importação e verifique se cumpre todos os requisitos.");
                        }

                        // Responsaveis are saved after the entity and before the log, so the log
                        // sees them through ObjEntidadeInserir.Responsaveis, which
                        // AdicionaResponsaveis fills. An exception here is not caught per row, so
                        // it ends the import with the layout message.
                        foreach(var responsavel in responsaveis)
                        {
                            AdicionaResponsaveis(ID_Entidade, responsavel.Nome, responsavel.Observacao, ObjEntidadeInserir);
                        }

                        GuardaLogImportacaoEntidade(ObjEntidadeInserir, ip, user);


                    }
                }
            }
            catch (Exception)
            {
                return ValidationResult.NotValidResult("A primeira linha do ficheiro deve estar vazia, a segunda linha deve ser o titulo e a partir da terceira devem estar os dados.\r\n");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
            // When the sheet has a correct header but no data rows, this returns a valid result
            // with null text.
            return ValidationResult.ValidResult(mensagem);
        }

        /// <summary>
        /// The new Responsavel points at a fresh Entidade that carries only the ID, not at ent. ent
        /// receives it only in its collection, which the entity log later serialises.
        /// </summary>
        private static void AdicionaResponsaveis(int idEntidade,string Nome, string OBS, Entidade ent)
        {
        var RESP = new Responsavel()
            {
                IDentidade = new Entidade
                {
                    ID = idEntidade
                },
                Nome = Nome,
                Apagado = false,
                Observacao = OBS

            };

            ent.Responsaveis.Add(RESP);
            ResponsaveisService.AddResponsavel(RESP);
        }

        public static ValidationResult ImportaTipos(Stream stream, string ip, string user)
        {
           return ImportaTiposOuClassificacoes(Importacoes.ImportacaoTipos, stream, ip, user);
        }

        public static ValidationResult ImportaClassificacoes(Stream stream, string ip, string user)
        {
            return ImportaTiposOuClassificacoes(Importacoes.ImportacaoClassificacoes, stream, ip, user);
        }


        /// <summary>
        /// Tipo and Classificacao files share this loop, and only column 0 (Designacao) is read.
        /// Only the list for the chosen kind is loaded; the other stays empty.
        /// </summary>
        internal static ValidationResult ImportaTiposOuClassificacoes(Importacoes importacao, Stream stream, string ip, string user)
        {

            string Recurso = "";
            string[] NomesDasColunasDoExcel;
            IExcelDataReader reader = null;
            var TiposExistentes = new List<Tipo>();
            var ClassificacaoesExistentes = new List<Classificacao>();

            switch (importacao)
            {
                case Importacoes.ImportacaoTipos:
                    Recurso = "Tipo";
                    NomesDasColunasDoExcel = Tipo.FieldsHeader();
                    TiposExistentes = TiposService.GetTipos().ToList();
                    break;
                case Importacoes.ImportacaoClassificacoes:
                    Recurso = "Classificacao";
                    NomesDasColunasDoExcel = Classificacao.FieldsHeader();
                    ClassificacaoesExistentes = ClassificacoesService.GetClassificacoes().ToList();
                    break;
                default:
                    Recurso = "ERR";
                    NomesDasColunasDoExcel = new[] {"ERR"};
                    break;
            }
            try
            {
                reader = ExcelReaderFactory.CreateReader(stream);
            }
            catch
            {
                return ValidationResult.NotValidResult("Nºao foi possível abrir o ficheiro.");
            }


            string mensagem = null;
            try
            {
                DataTable SheetActiva = reader.AsDataSet().Tables[0];

                mensagem = ValidaColunasFicheiro(SheetActiva.Rows[1], NomesDasColunasDoExcel);

                if (mensagem != null)
                    return ValidationResult.NotValidResult(mensagem);

                for (int i = 2; i < SheetActiva.Rows.Count; i++)
                {
                    var row = SheetActiva.Rows[i];
                    

                    // Result codes are 0 for a new name and 1 for an existing active one. Code 2
                    // means the name existed as deleted and the check itself has just reactivated
                    // and saved it. The check runs before the blank-row skip below.
                    int Resultado = importacao == Importacoes.ImportacaoTipos ? VerificaExistenciaTipo(SheetActiva, i, row, TiposExistentes) : VerificaExistenciaClassificacao(SheetActiva, i, row, ClassificacaoesExistentes);

                    // Picks the word that agrees with the resource in the message: "inativo" for
                    // Tipo and "inativa" for Classificacao.
                    string tipoformatado = importacao == Importacoes.ImportacaoTipos ? "inativo" : "inativa";
                    if (Resultado == 1)
                    {
                        mensagem += "linha " + (i + 1) + ": " + Recurso + " " + row[0] + " já existe.\r\n";
                        continue;
                    }
                    else if (Resultado == 2)
                    {
                        mensagem += "linha " + (i + 1) + ": " + Recurso + " " + row[0] + " já existia mas encontrava-se " + tipoformatado + ".Agora encontra-se novamente ativa.\r\n";
                        continue;
                    }

                    if ((row[0] == DBNull.Value ? "" : row[0].ToString()) == "")
                        continue;

                    // CriaObjeto both saves and logs. A failure is reported for this row and the
                    // loop carries on, unlike the other two importers, which stop at the first
                    // failed save.
                    if (!CriaObjeto(importacao, row, ip, user).IsValid)
                    {
                        mensagem += "linha " + (i + 1) + ": Problema ao criar " + Recurso + " " + row[0] + ".\r\n";
                        continue;
                    }

                    switch (importacao)
                    {
                        case Importacoes.ImportacaoTipos:
                            // A stub holding only Designacao is enough for the existence check to
                            // find the name in later rows.
                            TiposExistentes.Add(new Tipo { Designacao = row[0].ToString() });
                            break;
                        case Importacoes.ImportacaoClassificacoes:
                            ClassificacaoesExistentes.Add(new Classificacao { Designacao = row[0].ToString() });
                            break;
                    }
                    
                    mensagem += "linha " + (i + 1) + ": " + Recurso + " " + row[0]  + " criado com sucesso!\r\n";
                }
            }
            catch
            {
                return ValidationResult.NotValidResult("A primeira linha do ficheiro deve estar vazia, a segunda linha deve ser o titulo e a partir da terceira devem estar os dados.");
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            // As in the correspondence import, the marker string is returned only when no row
            // produced any text.
            if (mensagem != null)
                return ValidationResult.ValidResult(mensagem);
            return ValidationResult.ValidResult("****ImportacaoCompletaCsucesso***");
        }



        /// <summary>
        /// The name match ignores case. A deleted match is undeleted and saved at once, so this
        /// check writes to the store whenever it returns 2.
        /// </summary>
        private static int VerificaExistenciaTipo(DataTable dt, int indexRow, DataRow item, IEnumerable<Tipo> TiposExistentes)
        {
            var TipoExistente = TiposExistentes.FirstOrDefault(x => x.Designacao.ToLower() == item[0].ToString().ToLower());
            if (TipoExistente != null)
            {
                if (TipoExistente.Apagado)
                {
                    TipoExistente.Apagado = false;
                    TiposService.UpdateTipo(TipoExistente);
                    return 2;
                }
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Applies the same rules and return codes as VerificaExistenciaTipo, to classifications.
        /// </summary>
        private static int VerificaExistenciaClassificacao(DataTable dt, int indexRow, DataRow item, IEnumerable<Classificacao> ClassificacaoesExistentes)
        {
            var ClassificacaoExistente = ClassificacaoesExistentes.FirstOrDefault(x => x.Designacao.ToLower() == item[0].ToString().ToLower());
            if (ClassificacaoExistente != null)
            {
                if (ClassificacaoExistente.Apagado)
                {
                    ClassificacaoExistente.Apagado = false;
                    ClassificacoesService.UpdateClassificacao(ClassificacaoExistente);
                    return 2;
                }
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Exactly one branch runs, chosen by importacao. An exception from the add or the log call
        /// is turned into a not-valid result with empty text, and the caller then writes its own
        /// row message.
        /// </summary>
        private static ValidationResult CriaObjeto(Importacoes importacao, DataRow item, string ip, string user)
        {
            try
            {
                if (importacao == Importacoes.ImportacaoClassificacoes)
                {
                    var classificacao = new Classificacao { Designacao = item[0].ToString() };
                    ClassificacoesService.AddClassificacao(classificacao);
                    GuardaLogImportacaoClassificações(classificacao, ip, user);


                }
                if (importacao == Importacoes.ImportacaoTipos)
                {
                    var tipo = new Tipo { Designacao = item[0].ToString() };
                    TiposService.AddTipo(tipo);
                    GuardaLogImportacaoTipos(tipo, ip, user);
                }
                return ValidationResult.ValidResult();
            }
            catch
            {
                return ValidationResult.NotValidResult("");
            }
        }

        /// <summary>
        /// Compares the first CabecalhoEsperado.Count() cells with the expected names, exactly and
        /// in order. Cells after them are not checked, which is what lets the entity sheet carry
        /// responsavel columns. Returns null when every name matches. A header row with fewer cells
        /// throws, and callers turn that into their layout message.
        /// </summary>
        private static string ValidaColunasFicheiro(DataRow LinhaNomesColunas, string[] CabecalhoEsperado)
        {
            string mensagem = null;
            for (int i = 0; i < CabecalhoEsperado.Count(); i++)
            {
                if (LinhaNomesColunas.ItemArray[i].ToString() != CabecalhoEsperado[i])
                {
                    mensagem = "A ordem das colunas ou nome das colunas encontra-se errada. Por favor utilize o ficheiro fornecido pelo software para importação.";
                    break;
                }
            }
            return mensagem;

        }

        /// <summary>
        /// Called only for a name that already exists. If every field and responsavel matches, the
        /// comparison has already reactivated and saved the entity, and one "linha" line is added.
        /// Otherwise the stored entity is left untouched, and a record of the sheet's values is
        /// appended without a line number, ending in "*** " and a line break.
        /// </summary>
        private static string ValidacaoObjetosExistentesEmSistema(Entidade EntidadeExistente, DataRow item, string Mensagem, int indexRow, List<Responsavel> ResponsaveisAssociados)
        {
                // Read before the comparison, because a successful comparison sets Apagado to
                // false on this same object.
                bool EntidadeInativa = EntidadeExistente.Apagado;
                if ( VerificaSeExisteDiferencaEntreEntidadeAimportarEemSistema(EntidadeExistente, new Entidade()
                {
                    Designacao = item[0].ToString(),
                    Morada = item[1].ToString(),
                    Telefone = item[6].ToString(),
                    Telemovel = item[7].ToString(),
                    Email = item[4].ToString(),
                    Fax = item[8].ToString(),
                    CodigoPostal = item[2].ToString(),
                    CodigoPostalLocalidade = item[3].ToString(),
                    NIF = item[5].ToString(),
                    Tratamento = item[9].ToString(),
                    Responsaveis= ResponsaveisAssociados,
                    Apagado = false

                }))
                {
                    if (!EntidadeInativa)
                        return Mensagem += "linha " + (indexRow + 1) + ": Entidade já existe.\r\n";
                    return Mensagem += "linha " + (indexRow + 1) + ": Entidade encontrava-se com estado inativo mas está novamente ativa.\r\n";
            }

                if (EntidadeExistente != null)
                {
                    Mensagem += " EntidadeInativa: " + item[0].ToString(); 

                    foreach (var responsavel in ResponsaveisAssociados)
                    {
                        Mensagem += ";NomeResponsavel: " + responsavel.Nome;
                        Mensagem += ";Obs.Responsavel: " + responsavel.Observacao;
                    }

                    Mensagem += ";Morada: " + item[1].ToString();
                    Mensagem += ";NIF: " + item[5].ToString();
                    Mensagem += ";CodigoPostal: " + item[2].ToString();
                    Mensagem += ";Localidade: " + item[3].ToString();
                    Mensagem += ";Email: " + item[4].ToString();
                    Mensagem += ";Telefone: " + item[6].ToString();
                    Mensagem += ";Telefone 2: " + item[7].ToString();
                    Mensagem += ";Fax: " + item[8].ToString();
                    Mensagem += ";Tratamento: " + item[9].ToString();
                    Mensagem += "*** \r\n";
                    return Mensagem;
                }
            
            return Mensagem += "linha " + (indexRow + 1) + ": A Entidade " + item[0].ToString() + " já existe.\r\n";
        }


        /// <summary>
        /// Returns true only when the stored and imported entities agree, and in that case it also
        /// writes: it reactivates each listed responsavel and the entity itself. Field comparison
        /// is exact and case-sensitive, so a sheet name "abc" against a stored "ABC" passes the
        /// caller's lookup but fails here.
        /// </summary>
        private static bool VerificaSeExisteDiferencaEntreEntidadeAimportarEemSistema(Entidade ES, Entidade EI)
        {
            // Replaces ES.Responsaveis with the stored list for this entity, so the match below
            // works on current data.
            ES.Responsaveis = ResponsaveisService.GetResponsaveisDaEntidade(ES.ID).ToList();

            if (ES.CodigoPostal == EI.CodigoPostal &&
                ES.CodigoPostalLocalidade == EI.CodigoPostalLocalidade &&
                ES.Designacao == EI.Designacao &&
                ES.Email == EI.Email &&
                ES.Fax == EI.Fax &&
                ES.Morada == EI.Morada &&
                ES.NIF == EI.NIF &&
                ES.Telefone == EI.Telefone &&
                ES.Telemovel == EI.Telemovel &&
                ES.Tratamento == EI.Tratamento
                )

            {
                if (EI.Responsaveis != null)
                {
                    foreach (var rsp in EI.Responsaveis)
                    {
                        // Responsaveis match on name and observation, ignoring case and spaces, so
                        // "A B" equals "ab". Each imported pair must find a stored one with a
                        // non-zero ID. Stored responsaveis that are absent from the sheet do not
                        // cause a mismatch.
                        var ResponsavelExistente = ES.Responsaveis.FirstOrDefault(
                            x => x.Nome.ToLower().Replace(" ", "") == rsp.Nome.ToLower().Replace(" ", "") &&
                                 x.Observacao.ToLower().Replace(" ", "") == rsp.Observacao.ToLower().Replace(" ", ""));

                       
                        
                        if (ResponsavelExistente == null || ResponsavelExistente.ID == 0)
                        {
                            return false;
                        }

                        // Copies the stored identity onto the imported object, so the update below
                        // targets the existing responsavel.
                        rsp.ID = ResponsavelExistente.ID;
                        rsp.IDentidade = ResponsavelExistente.IDentidade;

                    }
                }
                else
                {
                    if (ES.Responsaveis != null)
                    return false;
                }


                if (ES.Responsaveis != null)
                {
                    // Each responsavel listed in the sheet is marked not deleted and saved with
                    // the ID copied above.
                    foreach (var responsavel in EI.Responsaveis)
                    {
                        responsavel.Apagado = false;
                        ResponsaveisService.UpdateResponsavel(responsavel);
                    }
                }



                // The caller builds EI with Apagado false, so this line reactivates a deleted
                // entity before it is saved.
                ES.Apagado = EI.Apagado;

                EntidadesService.UpdateEntidade(ES);
                return true;
            }
            return false;
        }




        #region Logs
        /// <summary>
        /// Logs the designations of the linked classification, entity and type rather than their
        /// IDs. ImportaCorrespondencias always passes objects found by its lookups. The entry is
        /// serialised to JSON with ServiceStack, and the log type's full name is passed as the last
        /// argument.
        /// </summary>
        private static void GuardaLogImportacaoRegistos(Correspondencia OBJ_TMP,  string ip, string user)
        {
            var Log = new ImportacaoRegistos()
            {
                AnoCivil = OBJ_TMP.AnoCivil,
                Assunto = OBJ_TMP.Assunto,
                ClassificacaoID = OBJ_TMP.ClassificacaoID != null ? OBJ_TMP.ClassificacaoID.Designacao : ClassificacoesService.GetClassificacao(OBJ_TMP.ClassificacaoID.ID).Designacao,
                Data = OBJ_TMP.Data,
                EntidadeID = OBJ_TMP.EntidadeID != null ? OBJ_TMP.EntidadeID.Designacao : EntidadesService.GetEntidade(OBJ_TMP.EntidadeID.ID).Designacao,
                Numero = OBJ_TMP.Numero,
                TipoCorrespondencia = OBJ_TMP.TipoCorrespondencia,
                TipoID = OBJ_TMP.TipoID != null ? OBJ_TMP.TipoID.Designacao : TiposService.GetTipo(OBJ_TMP.TipoID.ID).Designacao

            };

            
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(Log), Log.GetType().FullName);
        }

        /// <summary>
        /// Only the designation of the new Tipo goes into the entry.
        /// </summary>
        private static void GuardaLogImportacaoTipos( Tipo OBJ_TMP, string ip, string user)
        {
            var Log = new ImportacaoTipos()
            {
                Designacao = OBJ_TMP.Designacao

            };

            LogService.AddLog(ip,  user, JsonSerializer.SerializeToString(Log), Log.GetType().FullName);
        }

        /// <summary>
        /// Only the designation of the new Classificacao goes into the entry.
        /// </summary>
        private static void GuardaLogImportacaoClassificações(Classificacao OBJ_TMP, string ip, string user)
        {
            var Log = new ImportacaoClassificacoes()
            {
                Designacao = OBJ_TMP.Designacao

            };
            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(Log), Log.GetType().FullName);
        }

        /// <summary>
        /// Includes the Responsaveis collection, which ImportaEntidades fills before calling this,
        /// so the serialised entry lists the imported pairs.
        /// </summary>
        private static void GuardaLogImportacaoEntidade(Entidade OBJ_TMP, string ip, string user)
        {
            var Log = new ImportacaoEntidades()
            {
                CodigoPostal = OBJ_TMP.CodigoPostal,
                CodigoPostalLocalidade = OBJ_TMP.CodigoPostalLocalidade,
                Designacao = OBJ_TMP.Designacao,
                Email = OBJ_TMP.Email,
                Fax = OBJ_TMP.Fax,
                Morada = OBJ_TMP.Morada,
                NIF = OBJ_TMP.NIF,
                Responsaveis = OBJ_TMP.Responsaveis,
                Telefone = OBJ_TMP.Telefone,
                Telemovel = OBJ_TMP.Telemovel,
                Tratamento = OBJ_TMP.Tratamento
            };

            LogService.AddLog(ip, user, JsonSerializer.SerializeToString(Log), Log.GetType().FullName);
        }
        #endregion
    }
}
