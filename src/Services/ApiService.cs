/*
 * Wraps a remote vignette-sales API and a CDN JSON file for a purchase form, choosing endpoints
 * and rules by the configured ApiType (CZ, SK or HU). Every remote call except the CDN load goes
 * through callApi, which builds a fresh client from ApiOptions, optionally times the call, and
 * logs then rethrows failures. Initial data lives in a static cache shared by all instances and
 * guarded by its semaphore, so loading, stale fallback and reset are serialized across requests.
 * The validation methods fill a BuyModel's SectionValidation objects with message codes, and
 * Translate later swaps those codes for localized text from Messages, which InitLanguage extends
 * per site language. A purchase runs PreOrder, which fetches a fingerprint in the background, then
 * Order, which sends whatever fingerprint is present by then.
 */
using Elvavex.Helpers;
using Elvavex.Sites;
using DalnicniZnamkyApi.API;
using DalnicniZnamkyApi.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Elvavex.Web.Services;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace DalnicniZnamkyApi.Services
{
	public class ApiService
	{
		/// <summary>
		/// Shared by every ApiService instance and by both initial-data loaders; each method here
		/// holds its SemaphoreSlim while reading or changing Value or DateCached.
		/// </summary>
		private static CacheItem<Initialdataresponse> initialDataCache = new();
		private static bool initialized = false;
		/// <summary>
		/// Also sent as the CDN request's User-Agent, e.g. DalnicniApi/3.0.1.0.
		/// </summary>
		public const string ApiVersion = "3.0.1.0";
		private EditableService editableService;
		public ILogger Logger { get; private set; }
		public RemoteApiOptions ApiOptions { get; private set; }

		/// <summary>
		/// Maps a message code to texts keyed by uppercase language. Validation lists hold codes
		/// such as these, and Translate replaces them with text. Some entries have only CZ.
		/// InitLanguage adds a language to every entry at runtime, so it locks this static while
		/// doing so.
		/// </summary>
		public static Dictionary<string, Dictionary<string, string>> Messages = new Dictionary<string, Dictionary<string, string>>()
		{
			{ "CHARGE_WAS_NOT_PURCHASED_BEFORE",new Dictionary<string, string> {{ "CZ","Pro vozidlo nebyla v uplynulých dvou letech zakoupena dálniční známka. Pro jistotu si překontrolujte zadané údaje." },{ "SK","Za posledné dva roky sme pre toto vozidlo nenašli žiadnu diaľničnú známku. Pre istotu si skontrolujte zadané údaje." } } },
			{ "VEHICLE_NOT_FOUND_IN_VEHICLE_REGISTER",new Dictionary<string, string> {{ "CZ","Vozidlo nebylo možno ověřit s registrem silničních vozidel." },{ "SK","Vozidlo sa nepodarilo overiť v registri vozidiel." } } },
			{ "VEHICLE_UNVERIFIED_WITH_VEHICLE_REGISTER",new Dictionary<string, string> {{ "CZ","Vozidlo nebylo možné ověřit s Registrem silničních vozidel. Věnujte prosím zvýšenou pozornost kontrole zadaných údajů." },{ "SK","Vozidlo sa nepodarilo overiť v Registri vozidiel. Venujte, prosím, pozornosť kontrole zadaných údajov." } } },
			{ "MULTIPLE_VEHICLES_FOUND_IN_VEHICLE_REGISTER",new Dictionary<string, string> {{ "CZ","Pro tuto SPZ je evidováno více jak jedno vozidlo v Registru silničních vozidel." },{ "SK","Pre túto ŠPZ je v Registri vozidiel evidovaných viac ako jedno vozidlo." } } },
			{ "UNUSED_CHARACTERS_IN_LICENSE_PLATE",new Dictionary<string, string> {{ "CZ","Tato SPZ obsahuje v současné době již nepoužívané znaky (G, O, Q, W). Překontrolujte a opravte prosím zadané údaje." },{ "SK","Táto ŠPZ obsahuje momentálne už nepoužívané znaky (G, O, Q, W). Skontrolujte a prosím opravte zadané údaje." } } },
			{ "VEHICLE_CATEGORY_WITHOUT_CHARGE_OBLIGATION",new Dictionary<string, string> {{ "CZ","Vozidlo spadá do kategorie, pro kterou není nutné kupovat dálniční známku (např. autobus, nákladní vozidlo, motorka)." },{ "SK","Vozidlo patrí do kategórie, pre ktorú nie je potrebné kupovať diaľničnú známku (napr. autobus, nákladné vozidlo, motorka)." } } },
			{ "VEHICLE_NOT_FOUND_IN_VEHICLE_REGISTER_OTHER",new Dictionary<string, string> {{ "CZ","Vozidlo nebylo nalezeno v Registru silničních vozidel." },{ "SK","Vozidlo nebolo nájdené v Registri vozidiel." } } },
			{ "DERIVED_FROM_VEHICLE_REGISTER_DATA_OTHER",new Dictionary<string, string> {{ "CZ","Vozidlo má v Registru silničních vozidel evidován pohon „Standardní palivo“, jiná možnost proto není při nákupu dostupná." },{ "SK","Vozidlo má v Registri vozidiel evidovaný pohon „Štandardné palivo“, iná možnosť preto nie je pri nákupe dostupná." } } },
			{ "DERIVED_FROM_VEHICLE_REGISTER_DATA_PHEV_WITH_LIMITED_CO2",new Dictionary<string, string> {{ "CZ","Vozidlo má v Registru silničních vozidel evidován pohon „Plug-in hybrid - CO₂ max 50 g/km“, jiná možnost proto není při nákupu dostupná.správně?" } } },
			{ "DERIVED_FROM_VEHICLE_REGISTER_DATA_NATURAL_GAS",new Dictionary<string, string> {{ "CZ","Vozidlo má v Registru silničních vozidel evidován pohon „Zemní plyn“, jiná možnost proto není při nákupu dostupná." } } },
			{ "DERIVED_FROM_VEHICLE_REGISTER_DATA_BIO_METHANE",new Dictionary<string, string> {{ "CZ","Vozidlo má v Registru silničních vozidel evidován pohon „Biometan“, jiná možnost proto není při nákupu dostupná." } } },
			{ "DERIVED_FROM_VEHICLE_REGISTER_DATA",new Dictionary<string, string> {{ "CZ","Co dělat, když není pohon evidován správně?" } } },

			{ "ERROR_COUNTRY_REQUIRED", new Dictionary<string, string> { { "CZ", "Není zadán stát." }, { "SK", "Nie je zadaný štát." } } },
			{ "ERROR_LICENSE_PLATE_REQUIRED", new Dictionary<string, string> { { "CZ", "Není zadána SPZ." }, { "SK", "Nie je zadaná EČV." } } },
			{ "ERROR_LICENSE_PLATE_INVALID", new Dictionary<string, string> { { "CZ", "Zadaná SPZ není platná." }, { "SK", "Zadaná EČV nie je platná." } } },
			{ "ERROR_LICENSE_PLATE_CONFIRM_REQUIRED", new Dictionary<string, string> { { "CZ", "Není zadána SPZ pro kontrolu." }, { "SK", "Nie je zadaná EČV na kontrolu." } } },
			{ "ERROR_LICENSE_PLATE_NOT_SAME", new Dictionary<string, string> { { "CZ", "Zadané SPZ se neshodují." }, { "SK", "Zadané EČV sa nezhodujú." } } },
			{ "ERROR_FUEL_REQUIRED", new Dictionary<string, string> { { "CZ", "Není vybráno palivo." }, { "SK", "Nie je vybrané palivo." } } },
			{ "ERROR_EMAIL_REQUIRED", new Dictionary<string, string> { { "CZ", "Není zadán e-mail." }, { "SK", "Nie je zadaný e-mail." } } },
			{ "ERROR_EMAIL_INVALID", new Dictionary<string, string> { { "CZ", "Zadaný e-mail není platný." }, { "SK", "Zadaný e-mail nie je platný." } } },
			{ "ERROR_EMAIL_CONFIRM_REQUIRED", new Dictionary<string, string> { { "CZ", "Není zadán e-mail pro kontrolu." }, { "SK", "Nie je zadaný e-mail na kontrolu." } } },
			{ "ERROR_EMAIL_NOT_SAME", new Dictionary<string, string> { { "CZ", "Zadané e-maily se neshodují." }, { "SK", "Zadané e-maily sa nezhodujú." } } },
			{ "WARRNING_TODAY_ONEDAY", new Dictionary<string, string> { { "CZ", "Dálniční známka bude platná pouze do dnešní půlnoci." }, { "SK", "Diaľničná známka bude platná len do dnešnej polnoci." } } },
		};

		public ApiService(ILogger<ApiService> logger, IOptions<RemoteApiOptions> options, EditableService editableService)
		{
			Logger = logger;
			ApiOptions = options.Value;
			this.editableService = editableService;
		}

		/// <summary>
		/// Origin sent with every API and CDN request.
		/// </summary>
		public string GetOrigin()
		{
			return ApiOptions.ShopUrl;
		}

		/// <summary>
		/// Runs one generated-client call with a new API.Client set to BaseUrl and the shop Origin.
		/// The stopwatch only runs when Debug is on, so timing is logged only then, and the error
		/// log reports 0ms otherwise. Failures are logged with apiName and rethrown unchanged, so
		/// callers still see the original exception.
		/// </summary>
		private async Task<T> callApi<T>(string apiName, Func<API.Client, Task<T>> call)
		{
			var watch = new System.Diagnostics.Stopwatch();
			if (ApiOptions.Debug)
				watch.Start();
			try
			{
				API.Client api = new API.Client()
				{
					BaseUrl = ApiOptions.BaseUrl,
					Origin = GetOrigin()
				};
				var result = await call(api);
				if (ApiOptions.Debug)
					Logger.LogInformation($"Call API {apiName} time: {watch.ElapsedMilliseconds}ms");
				return result;
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, $"Error Call API {apiName} time: {watch.ElapsedMilliseconds}ms - {ex.Message}");
				throw;
			}
		}

		/// <summary>
		/// Returns initial data, reloading from the CDN when nothing is cached or the cached copy
		/// is older than InitDataCacheTimeoutMinites. The semaphore lets only one caller reload
		/// while others wait and then read the fresh value. If the reload throws, the stale value
		/// is returned when there is one, so a failure only surfaces while the cache is empty.
		/// </summary>
		public async Task<Initialdataresponse> GetInitialDataCDN()
		{
			await initialDataCache.SemaphoreSlim.WaitAsync();
			try
			{
				if (initialDataCache.Value == null || initialDataCache.AgeMinutes > ApiOptions.InitDataCacheTimeoutMinites)
				{
					var url = GetInitialDataCDNUrl();
					HttpClient httpClient = new HttpClient();
					HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
					requestMessage.Headers.Add("Origin", GetOrigin());
					requestMessage.Headers.Add("User-Agent", $"DalnicniApi/{ApiVersion}");
					requestMessage.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));
					HttpResponseMessage httpResp = httpClient.Send(requestMessage);

					// The StreamReader detects the encoding from a byte order mark, and the whole
					// body is read before deserializing.
					using var stream = new StreamReader(httpResp.Content.ReadAsStream(), true);
					var resultString = stream.ReadToEnd();
					var result = JsonSerializer.Deserialize<Initialdataresponse>(resultString);
					// Data without a ValidFrom is treated as valid from local midnight today; e.g.
					// a load at 15:20 gets today 00:00 with the server's local offset.
					result.ValidFrom ??= new DateTimeOffset(DateTime.Now.Date);
					initialDataCache.SetCache(result);
				}
				return initialDataCache.Value;
			}
			catch (Exception ex)
			{
				LogHelper.LogException<ApiService>(ex);
				// vratit data z cache ak sa to nepodari a mame ich v pomaly lepsi ako nic
				if (initialDataCache.Value != null)
				{
					// cache update error - no access or other error
					return initialDataCache.Value;
				}
				throw;
			}
			finally
			{
				// Released in finally, so a throw, including the rethrow on an empty cache, never
				// leaves later callers blocked.
				initialDataCache.SemaphoreSlim.Release();
			}
		}

		/// <summary>
		/// Builds the CDN path per API type, e.g. Api_HU gives
		/// {CdnUrl}/vignette-hu.example/HU/data.json. Any other type throws, which
		/// GetInitialDataCDN turns into a stale-cache return or a rethrow.
		/// </summary>
		public string GetInitialDataCDNUrl()
		{
			string configType = "SK";
			switch (ApiOptions.ApiType)
			{
				case ImplementedApi.Api_SK:
					configType = "vignette-sk.example/SK";
					break;
				case ImplementedApi.Api_HU:
					configType = "vignette-hu.example/HU";
					break;
				case ImplementedApi.Api_CZ:
					configType = "vignette-cz.example/CZ";
					break;
				default:
					throw new NotImplementedException($"CDN url for {ApiOptions.ApiType} not implemented.");
			}
			return $"{ApiOptions.CdnUrl}/{configType}/data.json";
		}

		/// <summary>
		/// Loader that goes through the remote API and fills the same static cache. Unlike
		/// GetInitialDataCDN it has no stale fallback, so any failure propagates after callApi logs
		/// it.
		/// </summary>
		[Obsolete("Use GetInitialDataCDN")]
		public async Task<Initialdataresponse> GetInitialData()
		{
			await initialDataCache.SemaphoreSlim.WaitAsync();
			try
			{
				if (initialDataCache.Value == null || initialDataCache.AgeMinutes > ApiOptions.InitDataCacheTimeoutMinites)
				{
					var result = await callApi("GetInitialData", async api => await api.InitialdatabyshopAsync(this.ApiOptions.ShopUrl));
					initialDataCache.SetCache(result);
				}
				return initialDataCache.Value;
			}
			finally
			{
				initialDataCache.SemaphoreSlim.Release();
			}
		}
		/// <summary>
		/// Asks the API for validity instructions. The plate is trimmed and uppercased, e.g. ' 1ab
		/// 2345 ' becomes '1AB 2345'. model.SeazonInfo must be set, since its DurationDays is read.
		/// </summary>
		public Task<Validityinstructionsresponse> ValidateOrder(BuyModel model)
		{
			return callApi("ValidateOrder", async api => await api.ValidityinstructionsAsync(model.Country, model.SPZ.Trim().ToUpper(), model.Fuel, model.SeazonInfo.DurationDays, model.StartDate));
		}

		/// <summary>
		/// CZ and SK use different endpoints with different response types, both returned through
		/// ICheckchargeregistrationresponse. The explicit type arguments fix each callApi result
		/// type. Other types throw. The plate is sent as entered, without trimming.
		/// </summary>
		public async Task<ICheckchargeregistrationresponse> CheckRegistration(CheckModel model)
		{
            switch (ApiOptions.ApiType)
			{
                case ImplementedApi.Api_CZ:
                    return await callApi<Checkchargeregistrationsresponse>("CheckRegistrationCZ", async api => await api.CheckchargeregistrationsAsync(model.Country, model.SPZ));
                case ImplementedApi.Api_SK:
                    return await callApi<Checkchargeregistrationseznamkaresponse>("CheckRegistrationSK", async api => await api.CheckchargeregistrationseznamkaAsync(model.Country, model.SPZ));
                default:
                    throw new NotImplementedException($"Api type {ApiOptions.ApiType} not implement 'CheckRegistration'.");
            }
		}
		/// <summary>
		/// Only the SK API supports this overload; it tags every request with shop country SK and
		/// origin web. Other types throw.
		/// </summary>
		public Task<SubscribeToNotificationsResponse> Subscribe(string email, string spz, string country)
		{
			if (ApiOptions.ApiType == ImplementedApi.Api_SK)
				return callApi("Subscribe", async api => await api.SubscribeToNotificationsAsync(new SubscribeToNotificationsRequest()
				{
					CountryId = country,
					LicensePlate = spz,
					Email = email,
					ShopCountry = "SK",
					Origin = "web"
				}));
			throw new NotImplementedException($"Api type {ApiOptions.ApiType} not implement 'Subscribe'.");
		}

		/// <summary>
		/// SK only. Uses lenient strictness and passes the caller's token, so CheckPlateCountry can
		/// cancel the call when its timeout expires.
		/// </summary>
		public Task<Platevalidationresponse> ValidatePlate(string spz, string country, string preferred = null, CancellationToken cancellationToken = default)
		{
			if (ApiOptions.ApiType == ImplementedApi.Api_SK)
				return callApi("ValidatePlate", async api => await api.ValidateplateformatAsync(country, spz, Strictness.Lenient, true, preferred, cancellationToken));
			throw new NotImplementedException($"Api type {ApiOptions.ApiType} not implement 'ValidatePlate'.");
		}

		/// <summary>
		/// Looks for a likely wrong country on SK shops. Returns null when the API is not SK, the
		/// chosen country's code is not SK, the plate passes with no alternative countries, or
		/// anything fails, including the timeout.
		/// </summary>
		public async Task<PlateCheckModel> CheckPlateCountry(BuyModel model)
		{
			if (ApiOptions.ApiType != ImplementedApi.Api_SK)
				return null;
			var country = model.InitialData.Countries.FirstOrDefault(it => it.Id == model.Country);
			if (!string.Equals(country?.Code, "SK", StringComparison.OrdinalIgnoreCase))
				return null;

			var plate = model.SPZ.Trim().ToUpper();
			try
			{
				// Up to ten known country codes, ordered by GetOrder, are sent as a hint, e.g.
				// 'SK,CZ,HU'.
				var preferred = string.Join(",", model.InitialData.Countries.OrderBy(it => it.GetOrder(this.ApiOptions)).Select(it => it.Code).Take(10));
				// Cancels the validation after PlateValidationTimeoutSeconds; the resulting
				// exception lands in the catch and yields null.
				using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(ApiOptions.PlateValidationTimeoutSeconds));
				var result = await ValidatePlate(plate, country.Code, preferred, timeout.Token);
				// Suggested codes are matched to known countries case-insensitively, and unknown
				// codes and the already selected country are dropped. E.g. with SK selected,
				// suggestions cz and SK keep only CZ with its formatted plate.
				var suggestions = (result.SuggestedCountries ?? new List<PlateCountrySuggestion>())
					.Select(it => new
					{
						Suggestion = it,
						Country = model.InitialData.Countries.FirstOrDefault(c => string.Equals(c.Code, it.Country, StringComparison.OrdinalIgnoreCase))
					})
					.Where(it => it.Country != null && it.Country.Id != country.Id)
					.Select(it => new PlateCheckSuggestion
					{
						Country = it.Country,
						FormattedPlate = it.Suggestion.Formatted
					})
					.ToList();
				// A model is returned when the API says the plate cannot proceed, even with no
				// suggestions, or when at least one other country was suggested.
				if (result.CanProceed && !suggestions.Any())
					return null;

				return new PlateCheckModel
				{
					Country = country,
					Plate = plate,
					Suggestions = suggestions
				};
			}
			catch (Exception ex)
			{
				Logger.LogWarning(ex, $"CheckPlateCountry - skipped: {ex.Message}");
				return null;
			}
		}

		public Task<Orderinstructionsresponse> OrderInstructions(BuyModel model)
		{
			return callApi("OrderInstructions", async api => await api.OrderinstructionsAsync(model.Country, model.SPZ.Trim().ToUpper()));
		}

		/// <summary>
		/// Resets the plate section, then checks SPZ and SPZ_Confirm through the EditContext. Only
		/// the CZ API goes on to fetch order instructions, and only with a plate and no field
		/// errors; their WarningReasons become warnings and the section is marked validated. For
		/// other types it returns null with Validated left false.
		/// </summary>
		public async Task<Orderinstructionsresponse> ValidateSPZSection(BuyModel model, EditContext editContext)
		{
			SectionValidation validation = model.SPZValidation;
			validation.Warnings.Clear();
			validation.Errors.Clear();
			validation.Validated = false;

			validation.Validate(editContext, nameof(model.SPZ));
			validation.Validate(editContext, nameof(model.SPZ_Confirm));

			if (!string.IsNullOrEmpty(model.SPZ)
				&& !validation.Errors.Any()
				&& ApiOptions.ApiType == ImplementedApi.Api_CZ)
			{
				try
				{
					var instructions = await this.OrderInstructions(model);
					validation.Warnings.AddRange(instructions.WarningReasons);
					validation.Validated = true;
					return instructions;
				}
				catch (Exception ex)
				{
					validation.Validated = false;
					// The API failure's message becomes the section error, and the method falls
					// through to return null.
					validation.Errors.Add(ex.Message);
				}
			}
			return null;
		}

		public Task<string> GetApiVersion()
		{
			return callApi("version", async c => await c.VersionAsync());
		}


		/// <summary>
		/// Validates the date and season fields. For SK and HU no API call is made: the section is
		/// marked validated when there are no field errors, and an empty response is returned as
		/// the non-null success marker.
		/// </summary>
		public async Task<Validityinstructionsresponse> ValidateOrder(BuyModel model, EditContext editContext)
		{
			SectionValidation validation = model.OrderValidation;
			validation.Warnings.Clear();
			validation.Errors.Clear();
			validation.Validated = false;

			validation.Validate(editContext, nameof(model.StartDate));
			validation.Validate(editContext, nameof(model.Seazon));

			if (ApiOptions.ApiType == ImplementedApi.Api_SK || ApiOptions.ApiType == ImplementedApi.Api_HU)
			{
				if (!validation.Errors.Any())
				{
					validation.Validated = true;
				}
				// A one-day vignette starting today gets the WARRNING_TODAY_ONEDAY code, which
				// Translate turns into the midnight notice.
				if(model.SeazonInfo?.DurationDays == 1)
				{
					if (model.StartDate.Date == DateTime.Now.Date)
					{
						validation.Warnings.Add("WARRNING_TODAY_ONEDAY");
					}
				}
				return new Validityinstructionsresponse(); // not null value to indicate succes for SK
			}

			// From here the CZ path also checks Fuel, and it calls the API only once
			// ValidateSPZSection has marked the plate section validated.
			validation.Validate(editContext, nameof(model.Fuel));

			if (model.SPZValidation?.Validated == true)
			{
				try
				{
					var validityinstructions = await ValidateOrder(model);
					validation.Validated = true;
					if (model.SeazonInfo?.DurationDays == 1)
					{
						if (model.StartDate.Date == DateTime.Now.Date)
						{
							// Adds one warning code per overlapping charge, e.g. two overlapping
							// charges give two identical codes.
							validation.Warnings.AddRange(validityinstructions.OverlappingCharges.Select(it => "WARRNING_TODAY_ONEDAY"));
						}
					}

					return validityinstructions;
				}
				catch (Exception ex)
				{
					validation.Validated = false;
					// The API failure's message becomes the section error, and null is returned.
					validation.Errors.Add(ex.Message);
				}
			}
			return null;
		}

		/// <summary>
		/// Only validates the Email field; runs synchronously and returns a completed task.
		/// </summary>
		public Task ValidateUserData(BuyModel model, EditContext editContext)
		{
			SectionValidation validation = model.UserDataValidation;
			validation.Warnings.Clear();
			validation.Errors.Clear();
			validation.Validated = false;
			validation.Validate(editContext, nameof(model.Email));

			return Task.CompletedTask;
		}


		/// <summary>
		/// Starts fetching a prepared-purchase fingerprint without waiting and returns at once.
		/// FingerPrint is cleared first, so it stays empty until the background call succeeds and
		/// stores the API's fingerprint. Errors from the prepare call are caught inside the lambda,
		/// so callApi logs nothing for them and the fingerprint stays empty.
		/// </summary>
		public Task PreOrder(BuyModel model)
		{
			model.FingerPrint = string.Empty;
			var _ = Task.Run(() => 
			{
				return callApi("PrepurchaseAsync", async api =>
				{
					try
					{
						var result = await api.PreparepurchaseAsync(new Preparepurchaserequest()
						{
							CountryId = model.Country,
							LicensePlate = model.SPZ.Trim().ToUpper(),
							PriceListItemId = model.PriceInfo.Id,
							ValidFrom = model.StartDate,
							Counties = this.getModelCounties(model),
						});
						model.FingerPrint = result.Fingerprint;
						return model.FingerPrint;
					}
					catch(Exception )
					{
					}
					return string.Empty;
				});
			});
			return Task.CompletedTask;
		}
		/// <summary>
		/// Places the purchase, sending model.FingerPrint as it is at this moment, so an unfinished
		/// or failed PreOrder sends an empty string. Counties are sent only for HU county seasons.
		/// </summary>
		public Task<string> Order(BuyModel model)
		{
			return callApi("PurchaseAsync", async api => await api.PurchaseAsync(new Purchaserequest()
			{
				CountryId = model.Country,
				Email = model.Email,
				IsNotificationEnabled = model.SendEvent,
				LicensePlate = model.SPZ.Trim().ToUpper(),
				PriceListItemId = model.PriceInfo.Id,
				ValidFrom = model.StartDate,
				Counties = getModelCounties(model),
				PreparedPurchaseFingerprint = model.FingerPrint
			}));
		}

		/// <summary>
		/// True when a season is chosen and any price list item for it has a positive CountyCount;
		/// a null count counts as zero.
		/// </summary>
		public bool IsCountySeazon(BuyModel model)
		{
			return !string.IsNullOrEmpty(model.Seazon) && model.InitialData.PriceListItems.Any(it => it.ChargeItemId == model.Seazon && it.CountyCount.GetValueOrDefault() > 0);
		}
		/// <summary>
		/// HU county seasons send the selected county ids; every other case sends an empty list.
		/// </summary>
		private ICollection<int> getModelCounties(BuyModel model)
		{
			if (ApiOptions.ApiType == ImplementedApi.Api_HU && IsCountySeazon(model))
				return model.Counties.ToArray();
			return Array.Empty<int>();
		}

		/// <summary>
		/// Replaces each known code in both lists with its text for the given language. Replaced
		/// items move to the end of their list, because each is removed and re-added, while codes
		/// not in Messages stay where they are. The loops iterate a copy so the list can change
		/// inside them.
		/// </summary>
		public void Translate(SectionValidation validation, string language)
		{
			foreach (var it in validation.Warnings.ToArray())
				if (Messages.ContainsKey(it))
				{
					validation.Warnings.Remove(it);
					validation.Warnings.Add(Messages[it].GetValueOrDefault(language));
				}
			foreach (var it in validation.Errors.ToArray())
				if (Messages.ContainsKey(it))
				{
					validation.Errors.Remove(it);
					validation.Errors.Add(Messages[it].GetValueOrDefault(language));
				}
		}

		/// <summary>
		/// Uses the configured language; a message that is not a known code is returned unchanged.
		/// </summary>
		public string Translate(string msg)
		{
			var lang = ApiOptions.GetLanguage();
			if (Messages.ContainsKey(msg))
				return Messages[msg][lang];
			return msg;
		}

		public string GetDefaultCountry(ICollection<Country> countries)
		{
			return string.Empty;
		}

		/// <summary>
		/// Reads the first id query value and maps it to a fixed amount; a missing or unlisted id
		/// gives 1.
		/// </summary>
		public decimal GetGooglePurchaseValue(HttpRequest request)
		{
			string? gid = request.Query["id"].FirstOrDefault();
			switch (gid)
			{
				case "365-dnova-2025":
					return 17m;
				case "365-dnova-prives-2025":
					return 17m;
				case "30-dnova-2025":
					return 12m;
				case "30-dnova-prives-2025":
					return 12m;
				case "10-dnova-2025":
					return 10m;
				case "10-dnova-prives-2025":
					return 10m;
				case "1-dnova-2025":
					return 5m;
				case "1-dnova-prives-2025":
					return 5m;

				case "f77a3ff6-1279-48dc-acde-309e89882e35":
					return 100m;
				case "c05144b4-aacb-46ec-99fe-ec97c187ddc5":
					return 100m;
				case "2f515eae-b300-42f2-a73a-638a4513dd7e":
					return 100m;
				case "ccbdff5e-54c4-4e96-937f-748548c18173":
					return 100m;
				case "e7d67f69-afd1-4c67-b98b-c9305f221663":
					return 210m;
				case "842dd3e1-95b5-4822-8a23-c30adb245488":
					return 210m;
				case "e453c381-5ea8-4488-b184-f57bc49493c9":
					return 210m;
				case "6461c245-d0cd-497f-a95c-968284b9bfa7":
					return 210m;
				case "bdb43ba8-479e-4961-8a6c-bf2e818b8fd5":
					return 230m;
				case "f550ceef-b402-4867-b824-992fbb3c7855":
					return 230m;
				case "7127c20c-afa7-4381-b7e9-235b2d73c9c1":
					return 230m;
				case "75acd0ae-a37b-4084-80a3-7a6b0cc540eb":
					return 230m;
				case "893ab4b0-439c-44f1-9acc-908d9b8237f0":
					return 330m;
				case "faec26e4-f0d2-415d-932a-623b23fc8dc7":
					return 330m;
				case "254b832b-6c8b-4a0d-81e3-27cc0416f658":
					return 330m;
				case "fb9c058c-b1dc-465e-bf6b-8db3a387dc0a":
					return 330m;
				default:
					return 1m;
			}
		}


		/// <summary>
		/// Adds the site language to every message only when no message has it yet, so a language
		/// already present, even in part, is left alone. E.g. a site in 'hu' adds HU to all
		/// entries, while 'sk' adds nothing because most entries already have SK. Each value comes
		/// from a Label built from the message key and the first text the entry enumerates. The
		/// lock keeps concurrent calls from adding the same key twice.
		/// </summary>
		public void InitLanguage(Site site)
		{
			string lang = site.Language.ToUpper();
			// init labels
			lock (Messages)
			{
				if (!Messages.Any(it => it.Value.ContainsKey(lang)))
				{
					foreach (var msg in Messages)
					{
						string value = msg.Value.First().Value;
						Label label = new Label(site, msg.Key, value).AsActualOrCreate();
						msg.Value.Add(lang, label.Value);
					}
				}
			}
		}

		/// <summary>
		/// Narrows price items to the given charge item, then by API type: CZ by fuel, SK by the
		/// trailer flag matching the vehicle type, and HU by vehicle type; other types throw. The
		/// query is lazy, so Model's fields are read when the result is enumerated, not here.
		/// </summary>
		public IEnumerable<PriceListItem> GetItemPrice(Initialdataresponse initData, BuyModel Model, ChargeItem chargeItem)
		{
			var priceInfos = initData.PriceListItems.Where(it => it.ChargeItemId == chargeItem.Id); // remove all wrong price items
			switch (ApiOptions.ApiType)
			{
				case ImplementedApi.Api_CZ:
					priceInfos = priceInfos.Where(it => it.FuelTypeId == Model.Fuel);
					break;
				case ImplementedApi.Api_SK:
					if (Model.VehicleType == VehicleType.Vehicle)
						priceInfos = priceInfos.Where(it => !it.IsTrailer);
					else
						priceInfos = priceInfos.Where(it => it.IsTrailer);
					break;
				case ImplementedApi.Api_HU:
					priceInfos = priceInfos.Where(it => it.VehicleType == Model.VehicleType);
					break;
				default:
					throw new NotImplementedException();
			}
			return priceInfos;
		}

		/// <summary>
		/// CZ and SK return fixed display text; other types return a key such as vehicle_Trailer.
		/// </summary>
		public string GetVehicleType(BuyModel Model)
		{
			switch (ApiOptions.ApiType)
			{
				case ImplementedApi.Api_CZ:
					return "Vozidlo";
				case ImplementedApi.Api_SK:
					return Model.VehicleType == VehicleType.Trailer ? "Prípojné vozidlo" : "Vozidlo";
				default:
					return "vehicle_" + Model.VehicleType.ToString();
			}
		}

		/// <summary>
		/// Only DateCached changes here; Value stays, so GetInitialDataCDN still has it for its
		/// fallback. Blocks synchronously on the same semaphore as the loaders.
		/// </summary>
		public static void ResetCache()
		{
			try
			{
				initialDataCache.SemaphoreSlim.Wait();
				initialDataCache.DateCached = DateTime.MinValue;
			}
			finally
			{
				initialDataCache.SemaphoreSlim.Release();
			}
		}

		/// <summary>
		/// Returns empty when no country is chosen, and null when the id is not among the
		/// countries.
		/// </summary>
		public string? GetCountryCode(BuyModel Model, Initialdataresponse initialData)
		{
			if (String.IsNullOrEmpty(Model?.Country))
				return String.Empty;
			return initialData.Countries.FirstOrDefault(it=> it.Id == Model.Country)?.Code;
		}

		/// <summary>
		/// Passes a caller-built request to the API for any API type, unlike the SK-only overload.
		/// </summary>
		public Task<SubscribeToNotificationsResponse> Subscribe(SubscribeToNotificationsRequest model)
		{
			return callApi("Subscribe", async api => await api.SubscribeToNotificationsAsync(model));
		}
	}
}
