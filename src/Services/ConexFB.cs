/*
 * Wraps Firebase authentication, Realtime Database and Storage access for professional services,
 * customer bookings of those services, excluded periods and user credit. The constructor reads the
 * user's email from Preferences and password from SecureStorage, derives a database key from the
 * email, and builds a database client whose token factory signs in again with those credentials.
 * Service records sit under root, Services, a category name from Constants.LISTA_PROFISSIONAIS,
 * then the service id. Each user keeps numbered pointer slots to their services and bookings,
 * walked from slot 0 until the first empty one. Many methods catch errors and return an empty
 * list, null or false instead of throwing.
 */
using Firebase.Auth;
using Firebase.Database;
using Firebase.Database.Query;
using Firebase.Storage;
using ZALVEBEX.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace ZALVEBEX.Services
{
    public class ConexFB
    {
        private const string CONFIG_API_KEY = "YOUR_FIREBASE_API_KEY";
        private const string DATABASE_URL = "https://services-db.example/";
        private const string STORAGE_URL = "services-storage.example";

        /// <summary>
        /// Upload file names in a fixed order: stream index 0 becomes the profile image, 1 the
        /// diploma and 2 the logo, and UpdateService reads the returned URLs in the same order.
        /// </summary>
        private string[] listfilesnames;

        public FirebaseClient client;
        public FirebaseAuth userAuth;
        public FirebaseAuthProvider authprovider;
        private FirebaseOptions options;
        private FirebaseStorageOptions optionsStorage;

        public string iduser;
        public string emailuser;
        public string passuser;

        /// <summary>
        /// Starting balance written and returned by ConsultarCreditoUser when the credit balance
        /// cannot be read; it is static and not const, so any code can change it for all instances.
        /// </summary>
        public static double CREDITO_BONUS = 20;

        private readonly string USERPHOTO_FILENAME = "perfil.jpg";
        private readonly string COMPROVANTE_CREDITO = "comprovante.jpg";
        private readonly string SERVICOIMG_FILENAME = "serviceperfil.jpg";
        private readonly string DIPLOMAIMG_FILENAME = "diploma.jpg";
        private readonly string LOGOMARCAIMG_FILENAME = "logomarca.jpg";

        private readonly string FOLDER_ROOT_STORAGE = "ZALVEBEX";
        private readonly string IMAGES_FOLDER = "Images";
        private readonly string SERVICES_FOLDER = "Services";
        private readonly string MY_SERVICES_FOLDER = "MyServices";
        private readonly string MATCH_SERVICES_FOLDER = "Match Services";
        private readonly string USERS_FOLDER = "Users";
        private readonly string CREDITS_FOLDER = "Credits";

        /// <summary>
        /// Top node of every database path built here; Storage paths use FOLDER_ROOT_STORAGE
        /// instead.
        /// </summary>
        private readonly string ROOT_DATABASE = "ZALVEBEX";

        public ConexFB()
        {
            listfilesnames = new string[] { SERVICOIMG_FILENAME, DIPLOMAIMG_FILENAME, LOGOMARCAIMG_FILENAME };
            authprovider = new FirebaseAuthProvider(new FirebaseConfig(CONFIG_API_KEY));

            // Both values come from the same "emailuser" preference, so iduser and emailuser
            // always describe the same account, and both are empty strings when nothing is stored.
            iduser = Preferences.Get("emailuser", "").Replace(".", "-");
            emailuser = Preferences.Get("emailuser", "");
            // Blocks until the secure-storage read finishes; an absent password becomes an empty
            // string, which TakeTokenAsync then sends to sign-in as is.
            passuser = SecureStorage.GetAsync("senhauser").Result ?? "";
            userAuth = new FirebaseAuth();
            // The database options get TakeTokenAsync as their token factory, so every
            // authenticated request obtains its token from a fresh email and password sign-in.
            options = new FirebaseOptions
            {
                AuthTokenAsyncFactory = () => TakeTokenAsync()
            };

            optionsStorage = new FirebaseStorageOptions
            {
                AuthTokenAsyncFactory = () => TakeTokenAsync()
            };

            // The client is created only at this point, so every database method relies on the
            // constructor having run to completion.
            ConfigClientFB(options);
        }

        /// <summary>
        /// Configuração do FirebaseClient para acesso a base de dados
        /// </summary>
        private void ConfigClientFB(FirebaseOptions options)
        {
            if (options != null)
            {
                client = new FirebaseClient(DATABASE_URL, options);
            }
        }

        /// <summary>
        /// Tarefa para buscar o token de autenticação
        /// </summary>
        private async Task<string> TakeTokenAsync()
        {
            // Signs in with the credentials captured in the constructor; if emailuser or passuser
            // are changed later, later tokens use the new values.
            FirebaseAuthLink authLink = await authprovider.SignInWithEmailAndPasswordAsync(emailuser, passuser);
            // Keeps the latest token in Preferences under "tokenAuth" in addition to returning it
            // to the Firebase library.
            Preferences.Set("tokenAuth", authLink.FirebaseToken);
            return authLink.FirebaseToken;
        }

        /// <summary>
        /// Obtendo dados do serviço para mostrar na tela
        /// </summary>
        public async Task<ServiceModel> SelectService(string idService, string campoAtuacao)
        {
            ServiceModel service = null;
            try
            {
                // A null or empty id skips the query and returns null, the same result as a failed
                // or missing read.
                if (!string.IsNullOrEmpty(idService))
                {
                    service = await client
                    .Child(ROOT_DATABASE)
                    .Child(SERVICES_FOLDER)
                    .Child(campoAtuacao)
                    .Child(idService)
                    .OnceSingleAsync<ServiceModel>();
                }
            }
            catch
            {
            }
            return service;
        }

        /// <summary>
        /// Salvando serviço cadastrado por um usuário
        /// </summary>
        public async Task<bool> SaveService(ServiceModel service, List<DateTime[]> listperiodos, Stream[] liststream)
        {
            try
            {

                // An empty IdService marks a new service. It is pushed first to get its generated
                // key, and that key is then needed for the photo path and the final full write.
                if (string.IsNullOrEmpty(service.IdService))
                {
                    // The category node is the name at CampoAtuacaoIndex in
                    // Constants.LISTA_PROFISSIONAIS, so changing that index later moves where
                    // UpdateService and ExcluirService look for the record.
                    var itemcreate = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).PostAsync(service);
                    // The pointer is stored as a one-element array so its id lands at path slot/0,
                    // which is the exact child that ListMyServices reads.
                    string[] itemfinal = new string[1] { itemcreate.Key };
                    var listservices = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MY_SERVICES_FOLDER).OnceSingleAsync<List<string[]>>() ?? new List<string[]>();
                    service.IdService = itemfinal[0];
                    // Appends the pointer at index equal to the current count: with pointers at
                    // "0" and "1", the new one is written to "2", keeping the slots contiguous for
                    // ListMyServices.
                    await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MY_SERVICES_FOLDER).Child(listservices.Count.ToString()).PutAsync(itemfinal);
                }

                // Photos are uploaded before the record is written so their URLs can be merged
                // into it; a storage failure rethrown here makes this method return false.
                var urls = await SaveServicePhotos(service.IdService, liststream);

                if (!await UpdateService(service, listperiodos, urls)) return false;

                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Atualiza um item de serviço
        /// </summary>
        public async Task<bool> UpdateService(ServiceModel service, List<DateTime[]> listperiodos, string[] urls)
        {
            // urls needs at least three entries, in profile, diploma, logo order. A null or empty
            // entry leaves the URL already on the model unchanged, which is why SaveMatchService
            // can pass new string[3].
            if (!string.IsNullOrEmpty(urls[0]))
            {
                service.UrlImgPerfil = urls[0];
            }
            if (!string.IsNullOrEmpty(urls[1]))
            {
                service.UrlImgDipl = urls[1];
            }
            if (!string.IsNullOrEmpty(urls[2]))
            {
                service.UrlImgLogo = urls[2];
            }

            try
            {
                // PutAsync replaces the whole record node, so the excluded periods must be written
                // after it, otherwise this write would overwrite them.
                await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).Child(service.IdService).PutAsync(service);

                // Period x is stored as a child named x with its two dates at "0" and "1", which
                // is the layout ListPeriodosExcl reads back.
                for (int x = 0; x < listperiodos.Count; x++)
                {
                    await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).Child(service.IdService).Child("Períodos Excluídos").Child(x.ToString()).PutAsync(listperiodos[x]);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Obtém os serviço da categoria selecionada
        /// </summary>
        public async Task<List<ServiceModel>> ListServices(string campoAtuacao)
        {
            List<ServiceModel> mylist = new List<ServiceModel>();
            try
            {
                // Fetches every child of the category in one request; if it fails, the empty list
                // is returned.
                var grouplist = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(campoAtuacao).OnceAsync<ServiceModel>();

                foreach (var item in grouplist)
                {
                    // The key of each child is copied into IdService because the service id is the
                    // node key and is not taken from the stored object.
                    ServiceModel service = new ServiceModel
                    {
                        IdService = item.Key,
                        Apelido = item.Object.Apelido,
                        Ativo = item.Object.Ativo,
                        CampoAtuacaoIndex = item.Object.CampoAtuacaoIndex,
                        NAtend10min = item.Object.NAtend10min,
                        NAtend30min = item.Object.NAtend30min,
                        NAtend60min = item.Object.NAtend60min,
                        NAtend90min = item.Object.NAtend90min,
                        NAtendAgend = item.Object.NAtendAgend,
                        NAtendCanc = item.Object.NAtendCanc,
                        NAtendTotal = item.Object.NAtendTotal,
                        DataNasc = item.Object.DataNasc,
                        DataRegistro = item.Object.DataRegistro,
                        DescricaoServicoCompleto = item.Object.DescricaoServicoCompleto,
                        DescricaoServicoResumo = item.Object.DescricaoServicoResumo,
                        DiasExcluidos = item.Object.DiasExcluidos,
                        DiasExcluidosTxt = item.Object.DiasExcluidosTxt,
                        DispDiasIndex = item.Object.DispDiasIndex,
                        DispHoraIndex = item.Object.DispHoraIndex,
                        EmailPayPal = item.Object.EmailPayPal,
                        Especialidade = item.Object.Especialidade,
                        GPSLat = item.Object.GPSLat,
                        GPSLon = item.Object.GPSLon,
                        IdFace = item.Object.IdFace,
                        IdInsta = item.Object.IdInsta,
                        IdTwitter = item.Object.IdTwitter,
                        IdYoutube = item.Object.IdYoutube,
                        NomeCompleto = item.Object.NomeCompleto,
                        Opinioes = item.Object.Opinioes,
                        PeriodosExcluidosTxt = item.Object.PeriodosExcluidosTxt,
                        PermitGPS = item.Object.PermitGPS,
                        Preco30minIndx = item.Object.Preco30minIndx,
                        Preco60minIndx = item.Object.Preco60minIndx,
                        Preco90minIndx = item.Object.Preco90minIndx,
                        Rate = item.Object.Rate,
                        UrlImgDipl = item.Object.UrlImgDipl,
                        UrlImgLogo = item.Object.UrlImgLogo,
                        UrlImgPerfil = item.Object.UrlImgPerfil,
                        ValorTotalPago = item.Object.ValorTotalPago,
                        ValorPagar = item.Object.ValorPagar,
                        WhatsNumero = item.Object.WhatsNumero,
                        WhatsPais = item.Object.WhatsPais,

                    };
                    mylist.Add(service);
                }
            }
            catch
            {
            }
            return mylist;
        }
        /// <summary>
        /// Walks the user's service pointer slots from 0 up to Constants.NUM_MAX_SERVS_USER and
        /// resolves each id to its full record. Past excluded days are dropped along the way, and
        /// any exception ends the walk, returning the services gathered so far.
        /// </summary>
        public async Task<List<ServiceModel>> ListMyServices()
        {
            List<ServiceModel> mylist = new List<ServiceModel>();

            string[] my = new string[Constants.NUM_MAX_SERVS_USER];
            try
            {
                for (int i = 0; i < Constants.NUM_MAX_SERVS_USER; i++)
                {
                    // Reads the id at slot i/0, which matches the one-element array written by
                    // SaveService.
                    my[i] = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MY_SERVICES_FOLDER).Child(i.ToString()).Child("0").OnceSingleAsync<string>();

                    if (my[i] != null)
                    {
                        ServiceModel service = new ServiceModel();
                        // The pointer does not record the category, so each category in
                        // Constants.LISTA_PROFISSIONAIS is tried in turn until the id is found.
                        for (int x = 0; x < Constants.LISTA_PROFISSIONAIS.Count; x++)
                        {
                            service = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[x]).Child(my[i]).OnceSingleAsync<ServiceModel>();
                            if (service != null)
                            {
                                // Keeps only excluded days at or after now. For example, with days
                                // yesterday, tomorrow and next week, j ends at 2, the array is cut
                                // to those two future days, and the text holds their two short
                                // dates, each followed by a newline.
                                DateTime[] diasFuturos = new DateTime[service.DiasExcluidos.Length];
                                int j = 0;
                                service.DiasExcluidosTxt = "";
                                for (int k = 0; k < service.DiasExcluidos.Length; k++)
                                {
                                    if (service.DiasExcluidos[k] >= DateTime.Now)
                                    {
                                        diasFuturos[j] = service.DiasExcluidos[k];
                                        service.DiasExcluidosTxt = service.DiasExcluidosTxt + diasFuturos[j].ToShortDateString() + "\n";
                                        j++;
                                    }
                                }
                                Array.Resize(ref diasFuturos, j);
                                service.DiasExcluidos = diasFuturos;
                                mylist.Add(service);
                                // Setting x to the category count ends the category search after
                                // the first match.
                                x = Constants.LISTA_PROFISSIONAIS.Count;
                            }
                        }
                    }
                    else
                    {
                        // The first empty slot ends the loop, so services pointed to by later
                        // slots after a gap are never listed.
                        i = Constants.NUM_MAX_SERVS_USER;
                    }
                }
            }
            catch
            {
            }
            return mylist;
        }
        /// <summary>
        /// Salva foto de perfil do usuário
        /// </summary>
        /// <returns>Url da foto</returns>
        public async Task<string> SaveProfilePhoto(string iduser, Stream stream)
        {
            try
            {
                // The awaited upload yields the file's download URL; the file is stored at
                // Images/Users/<iduser> under the storage root. The iduser parameter is used here,
                // not the field of the same name.
                var url = await new FirebaseStorage(
                STORAGE_URL, null)
                 .Child(FOLDER_ROOT_STORAGE).Child(IMAGES_FOLDER).Child(USERS_FOLDER).Child(iduser)
                 .PutAsync(stream);

                return url;
            }
            catch
            {
                // Any upload error becomes an empty string rather than an exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Salva as fotos do seriço
        /// </summary>
        /// <returns>vetor de fotos</returns>
        public async Task<string[]> SaveServicePhotos(string idservice, Stream[] liststream)
        {
            // One result per stream. liststream can hold at most three entries because
            // listfilesnames has three names. A null stream leaves its slot null, which
            // UpdateService treats as keeping the old URL.
            string[] urls = new string[liststream.Length];

            for (int x = 0; x < liststream.Length; x++)
            {
                try
                {

                    if (liststream[x] != null)
                    {
                        // Waits one second before each upload, so three images add about three
                        // seconds.
                        await Task.Delay(1000);
                        var url = await new FirebaseStorage(STORAGE_URL, null).Child(FOLDER_ROOT_STORAGE).Child(IMAGES_FOLDER).Child(SERVICES_FOLDER).Child(idservice).Child(listfilesnames[x]).PutAsync(liststream[x]);

                        urls[x] = url;
                    }
                }
                catch (FirebaseStorageException)
                {
                    // Storage errors are passed on to the caller instead of being turned into a
                    // missing URL.
                    throw;
                }
            }

            return urls;
        }

        /// <summary>
        ///Salva o serviço que o cliente marca para ser atendido
        /// </summary>
        public async Task<bool> SaveMatchService(ServiceModel service, MatchServiceModel matchService)
        {
            // Reads the existing periods first because UpdateService at the end rewrites the whole
            // service record and then rewrites the periods from this list.
            var listperiodos = await ListPeriodosExcl(service);
            try
            {
                if (string.IsNullOrEmpty(matchService.IdMatchService))
                {
                    // A new booking is pushed under Match Services/<service id>; its pointer
                    // stores the booking key at slot/0 and the service id at slot/1, the layout
                    // ListMyMatchServices reads.
                    var itemcreate = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(MATCH_SERVICES_FOLDER).Child(service.IdService).PostAsync(matchService);
                    string[] itemfinal = new string[2] { itemcreate.Key, service.IdService };
                    var listmyservices = await ListMyMatchServices();
                    // The new pointer's slot number is the count of bookings ListMyMatchServices
                    // could resolve.
                    await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MATCH_SERVICES_FOLDER).Child(listmyservices.Count.ToString()).PutAsync(itemfinal);
                }
                else
                {
                    // An existing booking is replaced in full at its known key.
                    await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(MATCH_SERVICES_FOLDER).Child(service.IdService).Child(matchService.IdMatchService).PutAsync(matchService);
                }
                // Passes three null URLs so no image URL changes, and rewrites the service with
                // the periods read at the start.
                await UpdateService(service, listperiodos, new string[3]);
            }
            catch (FirebaseException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        ///Lista os seviços que o cliente marca para ser atendido
        /// </summary>
        public async Task<List<MatchServiceModel>> ListMyMatchServices()
        {
            string[] matchid = new string[Constants.NUM_MAX_MATCH_SERVS_POR_USER];
            string[] servid = new string[Constants.NUM_MAX_MATCH_SERVS_POR_USER];
            List<MatchServiceModel> mylist = new List<MatchServiceModel>();
            try
            {
                for (int i = 0; i < Constants.NUM_MAX_MATCH_SERVS_POR_USER; i++)
                {
                    // Each slot holds two values: the booking key at "0" and the service id at
                    // "1".
                    matchid[i] = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MATCH_SERVICES_FOLDER).Child(i.ToString()).Child("0").OnceSingleAsync<string>();
                    servid[i] = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MATCH_SERVICES_FOLDER).Child(i.ToString()).Child("1").OnceSingleAsync<string>();

                    if (matchid[i] != null)
                    {
                        MatchServiceModel matchservice = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(MATCH_SERVICES_FOLDER).Child(servid[i]).Child(matchid[i]).OnceSingleAsync<MatchServiceModel>();
                        // A pointer whose booking record no longer exists is skipped, but the walk
                        // goes on to the next slot.
                        if (matchservice != null)
                        {

                            // The booking key comes from the pointer because it is the node key,
                            // not a field of the stored object.
                            matchservice.IdMatchService = matchid[i];
                            mylist.Add(matchservice);

                        }
                    }
                    else
                    {
                        // The first slot without a booking key ends the walk.
                        i = Constants.NUM_MAX_MATCH_SERVS_POR_USER;
                    }
                }


            }
            catch
            {
            }
            return mylist;
        }

        /// <summary>
        /// Obtém os serviço da categoria selecionada que o usuário marcou para ser atendido
        /// </summary>
        public async Task<List<MatchServiceModel>> ListMatchServices(string idService)
        {
            List<MatchServiceModel> mylist = new List<MatchServiceModel>();
            try
            {
                // Returns every booking made for one service, each with its node key copied into
                // IdMatchService.
                var grouplist = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(MATCH_SERVICES_FOLDER).Child(idService).OnceAsync<MatchServiceModel>();

                foreach (var item in grouplist)
                {
                    MatchServiceModel matchservice = new MatchServiceModel
                    {
                        IdMatchService = item.Key,
                        DataCriacao = item.Object.DataCriacao,
                        DataFimParaAtend = item.Object.DataFimParaAtend,
                        DataIniParaAtend = item.Object.DataIniParaAtend,
                        TempoAtend = item.Object.TempoAtend,
                        EmailCliente = item.Object.EmailCliente,
                        EmailProfissional = item.Object.EmailProfissional,
                        IdService = item.Object.IdService,
                        Nota = item.Object.Nota,
                        NomeProf = item.Object.NomeProf,
                        UrlProf = item.Object.UrlProf,
                        Color = item.Object.Color,
                        Especialidade = item.Object.Especialidade,
                        Opiniao = item.Object.Opiniao,
                        Status = item.Object.Status,
                        NomeCliente = item.Object.NomeCliente,
                        ValorPago = item.Object.ValorPago,
                        NumWhatsProf = item.Object.NumWhatsProf,
                        TipoService = item.Object.TipoService
                    };
                    mylist.Add(matchservice);
                }
            }
            catch
            {
            }
            return mylist;
        }

        /// <summary>
        /// Reads excluded periods stored at slots 0, 1, 2 and so on. The loop ends at 1000 entries
        /// or at the first read that throws, and the periods read before that point are returned.
        /// </summary>
        public async Task<List<DateTime[]>> ListPeriodosExcl(ServiceModel service)
        {
            List<DateTime[]> mylist = new List<DateTime[]>();
            try
            {
                for (int x = 0; x < 1000; x++)
                {
                    var datai = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).Child(service.IdService).Child("Períodos Excluídos").Child(x.ToString()).Child("0").OnceSingleAsync<DateTime>();
                    var dataf = await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).Child(service.IdService).Child("Períodos Excluídos").Child(x.ToString()).Child("1").OnceSingleAsync<DateTime>();

                    mylist.Add(new DateTime[] { datai, dataf });
                }
            }
            catch
            {
            }
            return mylist;
        }

        /// <summary>
        /// Excluir definitivamente um serviço
        /// </summary>
        public async Task ExcluirService(ServiceModel service)
        {
            try
            {
                // The record is deleted before the pointer list is rewritten, so a failure between
                // the two steps leaves a pointer to a deleted service, which ListMyServices skips
                // because no category holds it.
                await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).Child(service.IdService).DeleteAsync();
                // Os ponteiros de MyServices ficam nas posições 0, 1, …: sai o deste serviço e os outros se juntam.
                var ponteiros = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MY_SERVICES_FOLDER).OnceSingleAsync<List<string[]>>();
                ponteiros.RemoveAll(p => p[0] == service.IdService);
                // Writing the filtered list back with PutAsync renumbers the remaining pointers
                // from 0 with no gap, so the walk in ListMyServices, which stops at the first
                // empty slot, still reaches all of them.
                await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(MY_SERVICES_FOLDER).PutAsync(ponteiros);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Desativa o serviço para não ser mais exibido nas buscas
        /// </summary>
        public async Task DesativarAtivarService(ServiceModel service)
        {
            try
            {
                // Writes only the Ativo field with the value already on the model; the caller must
                // set Ativo before calling, since this method does not flip it.
                await client.Child(ROOT_DATABASE).Child(SERVICES_FOLDER).Child(Constants.LISTA_PROFISSIONAIS[service.CampoAtuacaoIndex]).Child(service.IdService).Child("Ativo").PutAsync(service.Ativo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Coloca o crédito na conta do usuário
        /// </summary>
        public async Task ColocarCreditoUser(double valorcreditado, string iduser)
        {
            try
            {
                // The balance lives at Users/<id>/Credits/0. With a balance of 15 and a credit of
                // 10, 25 is written.
                double creditoatual = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(CREDITS_FOLDER).Child("0").OnceSingleAsync<double>();
                await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(CREDITS_FOLDER).Child("0").PutAsync(valorcreditado + creditoatual);
            }
            catch
            {
                // If reading the balance fails, the credited value alone is written as the new
                // balance.
                await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(CREDITS_FOLDER).Child("0").PutAsync(valorcreditado);
            }
        }

        /// <summary>
        /// Consulta o saldo de crédito da conta
        /// </summary>
        public async Task<double> ConsultarCreditoUser()
        {
            double creditoatual;
            try
            {
                creditoatual = await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(CREDITS_FOLDER).Child("0").OnceSingleAsync<double>();
            }
            catch
            {
                // A failed read is treated as a new account: CREDITO_BONUS is stored and returned
                // as the balance.
                await client.Child(ROOT_DATABASE).Child(USERS_FOLDER).Child(iduser).Child(CREDITS_FOLDER).Child("0").PutAsync(CREDITO_BONUS);
                return CREDITO_BONUS;
            }
            return creditoatual;
        }

        /// <summary>
        /// Libera recursos do client
        /// </summary>
        public void Dispose()
        {
            // Releases the database client created in the constructor, so database methods must
            // not be called on this instance afterward.
            client.Dispose();
        }
    }
}
