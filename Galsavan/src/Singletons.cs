/*
 * Groups process-wide instances into static buckets built on SingletonBucketBase: application
 * services, session objects and remote clients, WPF views, and their view models. Each client
 * property in Session builds its client on first access from Config values, or from settings read
 * through UserManagementClient, and then returns the stored instance. Because of this, touching
 * TiClient, DefaultBusinessUnit or CreateFhirClient also brings up UserManagementClient.
 * CreateFhirClient chooses between caller-supplied FHIR connection data and stored settings,
 * persists accepted caller data, and builds a new client on every call. A helper shows the wait
 * cursor during a database call and restores the previous cursor on dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using GalsavanData.Care;
using GalsavanData.DataService;
using GalsavanData.Ti;
using GalsavanData.UserManagement;
using GalsavanData.UserManagement.Entities;
using GalsavanData.Vidal;
using ZalvoVel;
using ZalvoVel.Extensions;
using ValbeRia;
using ValbeRia.Cache;
using ValbeRia.Fhir;
using Galsavan.ViewModels.Content;
using GalsavanData.GelbeListeNewsletter;

namespace Galsavan
{
    //===== Singletons =====//

    public static class Singletons
    {
        //===== Application =====//
        
        public sealed class Application : SingletonBucketBase<Application>
        {
            //===== Properties  =====//
            
            public static GalsavanPerformanceCounter PerformanceCounter => Get<GalsavanPerformanceCounter>(true);

            //===== Constructors  =====//

            private Application()
            {
            }
        }

        //===== Session =====//

        public sealed class Session : SingletonBucketBase<Session>
        {
            //===== Methods =====//
            
            public static GalsavanSession Current => Get<GalsavanSession>(true);
           
            /// <summary>
            /// Current, Privileges and PerformanceCounter, like every view model, call Get with
            /// true, while the lazily built clients and the views call Get without it.
            /// </summary>
            public static GalsavanSessionPrivileges Privileges => Get<GalsavanSessionPrivileges>(true);
            
            /// <summary>
            /// Built on first access from the Vidal URL and token in Config.Database;
            /// DataServiceClient's constructor receives the same two settings, and GelbeListeClient
            /// receives the token.
            /// </summary>
            public static VidalClient VidalClient
            {
                get
                {
                    // The constructor runs inside ZalvoVel.CSharp.Try, and whatever that returns
                    // is stored with Set; later reads skip construction once Exists reports a
                    // stored instance.
                    if (!Exists<VidalClient>())
                        Set(ZalvoVel.CSharp.Try<VidalClient>(() => new VidalClient(Config.Database.VidalUrl, Config.Database.VidalToken)));
                    return Get<VidalClient>();
                }
            }

            /// <summary>
            /// The account server under its newer name; the same client as VidalClient.
            /// </summary>
            public static VidalClient DalverexClient => VidalClient;

            /// <summary>
            /// The logged-in user, or null.
            /// </summary>
            public static GalsavanUser User => Current.User;

            /// <summary>
            /// Combines the Pro and Medic URLs, the Medic partner id and the Vidal URL and token
            /// into one client. A new MemoryCacheProvider is created together with it, so that
            /// cache belongs to this stored client.
            /// </summary>
            public static DataServiceClient DataServiceClient
            {
                get
                {
                    // The Config.Database values are read only at the moment of construction, so
                    // later changes to them do not reach a client that is already stored.
                    if (!Exists<DataServiceClient>())
                        Set(ZalvoVel.CSharp.Try<DataServiceClient>(() => new DataServiceClient(Config.Database.ProUrl, Config.Database.MedicUrl, Config.Database.MedicPartnerId, Config.Database.VidalUrl, Config.Database.VidalToken, new MemoryCacheProvider())));
                    return Get<DataServiceClient>();
                }
            }
            
            /// <summary>
            /// Built from the database connection string. TiClient, DefaultBusinessUnit and
            /// CreateFhirClient read their stored settings through it, so using any of them creates
            /// this client first if needed.
            /// </summary>
            public static UserManagementClient UserManagementClient
            {
                get
                {
                    if (!Exists<UserManagementClient>())
                        Set(ZalvoVel.CSharp.Try<UserManagementClient>(() => new UserManagementClient(Config.Database.ConnectionString, 90, true)));
                    return Get<UserManagementClient>();
                }
            }
            
            /// <summary>
            /// The credentials come from the stored settings Ti.UserName and Ti.Auth and are read
            /// only when the client is built here, together with Config.Database.EasyTiUrl.
            /// </summary>
            public static TiClient TiClient
            {
                get
                {
                    if (!Exists<TiClient>())
                        Set(ZalvoVel.CSharp.Try<TiClient>(() => new TiClient(Config.Database.EasyTiUrl, new TiConnectionData(Singletons.Session.UserManagementClient.GetDictionaryValue("Ti.UserName"), Singletons.Session.UserManagementClient.GetDictionaryValue("Ti.Auth")))));
                    return Get<TiClient>();
                }
            }
            
            /// <summary>
            /// Uses the newsletter URL from Config.ServerConfig together with the Vidal token from
            /// Config.Database.
            /// </summary>
            public static GelbeListeClient GelbeListeClient
            {
                get
                {
                    if (!Exists<GelbeListeClient>())
                        Set(ZalvoVel.CSharp.Try<GelbeListeClient>(() => new GelbeListeClient(Config.ServerConfig.NewsletterUrl, Config.Database.VidalToken)));
                    return Get<GelbeListeClient>();
                }
            }
            
            /// <summary>
            /// Takes no configuration here; the client is built with its parameterless constructor.
            /// </summary>
            public static UpdateServiceClient UpdateServiceClient
            {
                get
                {
                    if (!Exists<UpdateServiceClient>())
                        Set(ZalvoVel.CSharp.Try<UpdateServiceClient>(() => new UpdateServiceClient()));
                    return Get<UpdateServiceClient>();
                }
            }

            /// <summary>
            /// Picks the business unit with the lowest Id. FirstOrDefault yields null when
            /// UserManagementClient returns no units; once a unit is stored, units added later do
            /// not change the result.
            /// </summary>
            public static GalsavanBusinessUnit DefaultBusinessUnit
            {
                get
                {
                    if (!Exists<GalsavanBusinessUnit>())
                        Set(ZalvoVel.CSharp.Try<GalsavanBusinessUnit>(() => Singletons.Session.UserManagementClient.GetBusinessUnits().OrderBy<GalsavanBusinessUnit, int>(i => i.Id).FirstOrDefault<GalsavanBusinessUnit>()));
                    return Get<GalsavanBusinessUnit>();
                }
            }
            
            /// <summary>
            /// Built with the Care URL and a hardware id, and GetOrCreateHardwareId is called here
            /// only while no CareClient is stored.
            /// </summary>
            public static CareClient CareClient
            {
                get
                {
                    if (!Exists<CareClient>())
                        Set(ZalvoVel.CSharp.Try<CareClient>(() => new CareClient(Config.Database.CareUrl, SecureHardwareIdManager.GetOrCreateHardwareId())));
                    return Get<CareClient>();
                }
            }

            //===== Constructors  =====//

            private Session()
            {
            }

            /// <summary>
            /// Builds a new FhirClient on every call, from either the caller's connection data or
            /// the stored Fhir.* settings, and reports the data actually used through
            /// effectiveConnectionData. It returns null, with a null out value, when neither source
            /// yields a BaseUrl. For example, if a caller passes a BaseUrl that fails
            /// DataValidation.Url, that data is discarded and the stored settings are used instead.
            /// </summary>
            public static FhirClient CreateFhirClient(FhirConnectionData connectionData, out FhirConnectionData effectiveConnectionData)
            {
                // Caller data counts only if BaseUrl is non-null and passes DataValidation.Url;
                // otherwise it is dropped and the stored settings take over below.
                if (connectionData?.BaseUrl == null || !ZalvoVel.DataValidation.Url(connectionData?.BaseUrl))
                    connectionData = null;
                if (connectionData != null)
                {
                    // Accepted caller data overwrites the stored Fhir.BaseUrl. The next call
                    // without data then falls back to this URL, unless Config.Database.FhirUserUrl
                    // is non-blank.
                    if (ZalvoVel.Extensions.StringExtensions.ToNullIfEmptyOrWhiteSpace(connectionData.BaseUrl) != null)
                    {
                        if (ZalvoVel.DataValidation.Url(connectionData?.BaseUrl))
                            Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.BaseUrl", connectionData.BaseUrl);}
                }
                if (connectionData == null)
                {
                    // In the fallback, a non-blank Config.Database.FhirUserUrl wins over the
                    // stored Fhir.BaseUrl. TLS, user name and password always come from stored
                    // settings, with Fhir.IsTls parsed by ToBooleanOrDefault, and construction
                    // runs inside ZalvoVel.CSharp.Try.
                    connectionData = ZalvoVel.CSharp.Try<FhirConnectionData>(() => new FhirConnectionData(Config.Database.FhirUserUrl?.ToNullIfEmptyOrWhiteSpace() ?? Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.BaseUrl"), Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.IsTls").ToBooleanOrDefault(), Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.UserName"), Singletons.Session.UserManagementClient.GetDictionaryValue("Fhir.Auth")));
                    // Only a null BaseUrl rejects the fallback data; its URL form is not checked
                    // with DataValidation.Url here.
                    if (connectionData?.BaseUrl == null)
                        connectionData = null;
                }
                else
                {
                    // Settings are written only for caller data that passed validation, so the
                    // fallback path never writes back. IsTls is stored with ToStringInvariant and
                    // read back through ToBooleanOrDefault in the fallback.
                    Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.IsTls", connectionData.IsTlsConnection.ToStringInvariant());
                    Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.UserName", connectionData.Username);
                    Singletons.Session.UserManagementClient.SetDictionaryValue("Fhir.Auth", connectionData.Password);
                }
                // Reached when the caller's data was rejected and the stored settings gave no
                // BaseUrl.
                if (connectionData == null)
                {
                    effectiveConnectionData = null;
                    return null;
                }
                effectiveConnectionData = connectionData;
                // IsPalliative and IsEmergency are copied from Config.App when the client is
                // created, so a client made earlier keeps the values it got then.
                FhirClient fhirClient = new FhirClient(connectionData)
                {
                    IsPalliative = Config.App.IsPalliative,
                    IsEmergency = Config.App.IsEmergency
                };
                // Diga mode applies only when Config.App.IsDigaMode is set and there is either no
                // session or no active user license. With a session whose License.IsActive is
                // true, nullable is true and flag2 false, so IsDigaMode is false. A null User,
                // UiConfig or License gives a null nullable, GetValueOrDefault returns false,
                // flag2 becomes true, and Diga mode stays on.
                bool flag1 = Config.App.IsDigaMode;
                if (flag1)
                {
                    GalsavanSession currentSession = Singletons.Session.Current;
                    bool? nullable;
                    bool flag2;
                    if (currentSession == null)
                    {
                        flag2 = true;
                    }
                    else
                    {
                        nullable = currentSession.User?.UiConfig?.License?.IsActive;
                        flag2 = !nullable.GetValueOrDefault();
                    }
                    flag1 = flag2;
                }
                fhirClient.IsDigaMode = flag1;
                fhirClient.IsValdaza = Config.App.IsValdaza;
                return fhirClient;
            }
        }

        //===== Views =====//

        public sealed class Views : SingletonBucketBase<Views>
        {
            //===== Properties  =====//
            
            public static MainWindow MainWindow
            {
                // Unlike the view models, the view entries have setters, and their getters call
                // Get without the true argument.
                get => Get<MainWindow>();
                set => Set(value);
            }
            
            public static MainWindowContent MainWindowContent
            {
                get => Get<MainWindowContent>();
                set => Set(value);
            }
            
            public static ContentProducts ContentProducts
            {
                get => Get<ContentProducts>();
                set => Set(value);
            }
            
            public static ContentHouseList ContentHouseList
            {
                get => Get<ContentHouseList>();
                set => Set(value);
            }
            
            public static ContentProductDetails ContentProductDetails
            {
                get => Get<ContentProductDetails>();
                set => Set(value);
            }
            
            public static ContentCatalogDetails ContentCatalogDetails
            {
                get => Get<ContentCatalogDetails>();
                set => Set(value);
            }
            
            public static ContentCatalog ContentCatalog
            {
                get => Get<ContentCatalog>();
                set => Set(value);
            }
            
            public static ContentMolecules ContentMolecules
            {
                get => Get<ContentMolecules>();
                set => Set(value);
            }
            
            public static ContentMoleculeDetails ContentMoleculeDetails
            {
                get => Get<ContentMoleculeDetails>();
                set => Set(value);
            }
            
            public static ContentHmv ContentHmv
            {
                get => Get<ContentHmv>();
                set => Set(value);
            }
            
            public static ContentIww ContentIww
            {
                get => Get<ContentIww>();
                set => Set(value);
            }

            public static ContentRedHandLetters ContentRedHandLetters
            {
                get => Get<ContentRedHandLetters>();
                set => Set(value);
            }

            public static ContentDigas ContentDigas
            {
                get => Get<ContentDigas>();
                set => Set(value);
            }

            public static ContentDigaDetails ContentDigaDetails
            {
                get => Get<ContentDigaDetails>();
                set => Set(value);
            }
            
            public static ContentPrescription ContentPrescription
            {
                get => Get<ContentPrescription>();
                set => Set(value);
            }
            
            public static MainWindowStatusBar MainWindowStatusBar
            {
                get => Get<MainWindowStatusBar>();
                set => Set(value);
            }
            
            public static MainWindowMenu MainWindowMenu
            {
                get => Get<MainWindowMenu>();
                set => Set(value);
            }
            
            public static MainWindowPatientMenu MainWindowPatientMenu
            {
                get => Get<MainWindowPatientMenu>();
                set => Set(value);
            }
            
            public static ExceptionWindow ExceptionWindow
            {
                get => Get<ExceptionWindow>();
                set => Set(value);
            }
            
            public static PopupPrescription PopupPrescription
            {
                get => Get<PopupPrescription>();
                // This setter and RestClientDebugWindow's pass true to Set, while every other view
                // setter passes only the value.
                set => Set(value, true);
            }
            
            public static RestClientDebugWindow RestClientDebugWindow
            {
                get => Get<RestClientDebugWindow>();
                set => Set(value, true);
            }

            //===== Constructors  =====//

            private Views()
            {
            }
        }

        //===== ViewModels =====//
        
        public sealed class ViewModels : SingletonBucketBase<ViewModels>
        {
            //===== Properties  =====//
            
            public static MainWindowViewModel MainWindow => Get<MainWindowViewModel>(true);
            
            /// <summary>
            /// The view model entries have only getters, and each calls Get with true, the same as
            /// Session.Current.
            /// </summary>
            public static MainWindowContentViewModel MainWindowContent => Get<MainWindowContentViewModel>(true);

            public static ContentProductsViewModel ContentProducts => Get<ContentProductsViewModel>(true);
            
            public static ContentHouseListViewModel ContentHouseList => Get<ContentHouseListViewModel>(true);
            
            public static ContentProductDetailsViewModel ContentProductDetails => Get<ContentProductDetailsViewModel>(true);
            
            public static ContentCatalogViewModel ContentCatalog => Get<ContentCatalogViewModel>(true);

            public static ContentCatalogDetailsViewModel ContentCatalogDetails => Get<ContentCatalogDetailsViewModel>(true);
            
            public static ContentMoleculesViewModel ContentMolecules => Get<ContentMoleculesViewModel>(true);
            
            public static ContentMoleculeDetailsViewModel ContentMoleculeDetails => Get<ContentMoleculeDetailsViewModel>(true);
            
            public static ContentHmvViewModel ContentHmv => Get<ContentHmvViewModel>(true);

            public static ContentIwwViewModel ContentIww => Get<ContentIwwViewModel>(true);

            public static ContentPrescriptionViewModel ContentPrescription => Get<ContentPrescriptionViewModel>(true);

            /// <summary>
            /// Inside Singletons, the name ViewModels refers to this nested class, so the namespace
            /// Galsavan.ViewModels.Content can only be spelled out here with global::.
            /// </summary>
            public static global::Galsavan.ViewModels.Content.ContentRedHandLettersViewModel ContentRedHandLetters => Get<global::Galsavan.ViewModels.Content.ContentRedHandLettersViewModel>(true);

            public static ContentDigasViewModel ContentDigas => Get<ContentDigasViewModel>(true);

            public static ContentDigaDetailsViewModel ContentDigaDetails => Get<ContentDigaDetailsViewModel>(true);

            public static ExceptionWindowViewModel ExceptionWindow => Get<ExceptionWindowViewModel>(true);
            
            public static PopupPrescriptionViewModel PopupPrescription => Get<PopupPrescriptionViewModel>(true);
            
            public static RestClientDebugWindowViewModel RestClientDebugWindow => Get<RestClientDebugWindowViewModel>(true);

            //===== Constructors  =====//

            private ViewModels()
            {
            }
        }

        /// <summary>
        /// Shows the wait cursor while a database call runs; disposing restores the cursor.
        /// </summary>
        public static IDisposable InitializeBusyStateForDatabaseAccess()
        {
            // Saves the current override, which is null when none is active, so the restore puts
            // back exactly that state.
            var previous = System.Windows.Input.Mouse.OverrideCursor;
            // Mouse.OverrideCursor applies to the whole application until it is cleared, so the
            // wait cursor stays until the returned object is disposed.
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            // Nested use must be disposed in reverse order. The outer call saves null and sets
            // Wait, the inner call saves Wait; disposing the inner restores Wait, then the outer
            // restores null. Disposing the outer first would leave Wait in place after the inner
            // restores it.
            return new DisposableAction(() => System.Windows.Input.Mouse.OverrideCursor = previous);
        }

        /// <summary>
        /// Wraps one action so that disposing the object runs it.
        /// </summary>
        private sealed class DisposableAction : IDisposable
        {
            private Action _Action;

            public DisposableAction(Action action)
            {
                _Action = action;
            }

            public void Dispose()
            {
                // The action runs first and is then cleared, so a second Dispose does nothing. If
                // the action throws, the field stays set and a later Dispose would run it again.
                _Action?.Invoke();
                _Action = null;
            }
        }
    }
}
