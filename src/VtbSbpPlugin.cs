/*
 * Connects a QR-code payment method to the front-office host. On load it opens JSON-backed stores,
 * hooks cheque, session, screen and order notifications, registers external operations, menu
 * buttons and a payment system, and starts a polling timer. Printing a bill (BillCheque) requests
 * a QR from SBP for the outstanding sum, saves an SbpData record keyed by order id, and prints or
 * shows the QR. The timer callback then polls each NEW record and, on "OK", adds the payment item
 * and pays or prepays the order, or marks the record CANCELED. The static Storage,
 * CashLinksStorage, CashLinkNumber and use_fz54 members are shared by all these paths, so a
 * cash-link number chosen before billing is the one BillCheque sends.
 */
using Newtonsoft.Json;
using QRCoder;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.VtbSbpPlugin.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reactive.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;

namespace Resto.Front.Api.VtbSbpPlugin
{
	[PluginLicenseModuleId(21103418)]
	public class VtbSbpPlugin : IFrontPlugin, IDisposable, IObserver<IScreen>, System.IObserver<EntityChangedEventArgs<IOrder>>
	{
		/// <summary>
		/// Each registration returns an IDisposable that is pushed here, and Dispose pops them so
		/// they are released last-in, first-out.
		/// </summary>
		private readonly Stack<IDisposable> subscriptions;
		/// <summary>
		/// Drives state_callback. The callback reschedules itself through this field, so the field
		/// must be assigned before the timer first fires.
		/// </summary>
		private Timer timer;
		/// <summary>
		/// Key passed to GetActivePaymentTypes to find this plugin's payment type.
		/// </summary>
		internal static readonly string PluginName = "VtbSbp";

		/// <summary>
		/// Per-order payment records saved to data.json. They are wiped whenever a cafe session
		/// opens.
		/// </summary>
		public static ListStorage<SbpData> Storage { get; set; }

		//store cash links
		public static Storage<List<CashLink>> CashLinksStorage { get; set; }

		/// <summary>
		/// Cash-link number sent by the next BillCheque call and set by ChooseCashlink. While
		/// use_cash_links is on and this is null, BillCheque requests no QR at all.
		/// </summary>
		public static string CashLinkNumber = null;

		private static VtbSbpPaymentProcessor paymentProcessor;

		/// <summary>
		/// Resolved again on every read: the first active type registered under PluginName, or null
		/// when the host returns null or an empty list.
		/// </summary>
		public static IPaymentType PaymentType
		{
			get
			{
				var types = PluginContext.Operations.GetActivePaymentTypes(PluginName);
				if (types == null) return null;

				return types.FirstOrDefault();
			}
		}

		/// <summary>
		/// Copied from settings in the constructor. When true, OrderChanged is observed and
		/// CashCheque appends the bill footer instead of only checking the payment item.
		/// </summary>
		public static bool use_fz54 = false;

		/// <summary>
		/// The order of setup matters: both stores exist before any subscription that reads them,
		/// the timer starts only after its field is set, and the UI dispatcher starts last.
		/// </summary>
		public VtbSbpPlugin()
		{
			Storage = new ListStorage<SbpData>("data.json");
			CashLinksStorage = new Storage<List<CashLink>>("cashlibks.json");

			use_fz54 = Settings.Default.use_fz54;
			PluginContext.Log.Info("UseFZ54: " + use_fz54.ToString());

			// These ServicePointManager settings apply to the whole application domain: TLS 1.2 is
			// used, and a server certificate passes only when validation reported no policy
			// errors.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((sender, certificate, chain, sslPolicyErrors) => { return sslPolicyErrors == SslPolicyErrors.None; });

			subscriptions = new Stack<IDisposable>();

			PluginContext.Log.Info("AlfabankSBPPlugin started...");

			subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillCheque));

			// Dropping all records at session open means requests from an earlier session are
			// neither polled nor reused.
			subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(ctx =>
			{
				Storage.RemoveAllData();
				Storage.Save();
			}));

			subscriptions.Push(PluginContext.Notifications.CashChequePrinting.Subscribe(CashCheque));

			subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));

			// Only needed in fz54 mode, where closing or deleting an order reaches
			// CheckOrderAndReturn through OnNext.
			if (use_fz54) subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

			subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(ctx =>
			{
				//при отмене печати предчека - сбрасываем статус - чтобы можно было снова печатать расчет
				string message;
				SBP.CancelAndReturn(ctx.Item1.Id, out message);
			}));

			//запрет закрыть смену если есть не отправленные не фискальные чеки
			subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

			//refresh timer
			// It starts only once the field holds it, because its callback reschedules it.
			timer = new Timer(state_callback, null, Timeout.InfiniteTimeSpan, Settings.Default.interval);
			// The timer was created with an infinite due time. This call runs it immediately and
			// then every Settings.interval.
			timer.Change(TimeSpan.FromSeconds(0), Settings.Default.interval);

			// кассовая ссылка из настроек
			if (Settings.Default.use_single_cashlink && !string.IsNullOrEmpty(Settings.Default.single_cashlink_value))
			{
				// In single-link mode the stored links are replaced by exactly one link, numbered
				// "1", that is built from the configured value.
				CashLinksStorage.RemoveAllData();
				var val = Settings.Default.single_cashlink_value;
				// если в ссылке присутствует query string - выкидываем его нафиг
				if (val.Contains("?")) val = val.Split('?')[0];

				string url = "";
				// Example: "a/b/ABC?x=1" loses its query at '?', so url becomes "a/b/ABC" and val
				// becomes the last segment, "ABC". A value without '/' leaves url empty.
				if (val.Contains("/"))
				{
					url = val;
					val = val.Split('/').Last();
				}

				if (val == null) return;

				// The response is built locally. Only qrcId and qr are filled, and data.code stays
				// unset.
				var response = new QrResponse 
				{ 
					data = new GetQrResponse { data = new QrData { qrcId = val } },
					qr = url
				};

				// The reply is discarded here, so the link is stored whatever the bank answers.
				SBP.GenerateCashLinks(val);

				CashLinksStorage.GetData().Add(new CashLink
				{
					number = "1",
					response = response
				});

				// A non-empty default makes ChooseCashlink pick link "1" without showing a popup.
				Settings.Default.default_cash_link = "1";
				Settings.Default.Save();
			}

			// Takes an order id. It checks Storage every 100 ms until the order has a NEW record
			// and then returns that record's QR string, which may be null. Because Elapsed is
			// tested after each sleep, about 30 checks run before "NOT FOUND" is thrown.
			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "GetSbpPaymentUrl", (ctx) =>
			{
				PluginContext.Log.Info("GetSbpPaymentUrl");

				var sw = new Stopwatch(); sw.Start();

				while(true)
				{
					var data = Storage.GetData(ctx.Item1);

					if (data != null && data.status == OrderStatusEnum.NEW)
					{
						return data.response?.qr;
					}

					Thread.Sleep(100);

					if (sw.Elapsed > TimeSpan.FromSeconds(3)) break;
				}
				
				PluginContext.Log.Info("GetSbpPaymentUrl exception");
				throw new Exception("NOT FOUND");
			}));

			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "CancelSBPPayment", ctx =>
			{
				PluginContext.Log.Info("CancelSBPPayment");
				// Only raises a static flag on VtbSbpPaymentProcessor. The input is ignored and
				// the reply is always empty.
				VtbSbpPaymentProcessor.cancel = true;
				return "";
			}));

			// Unlike GetSbpPaymentUrl, this runs BillCheque itself first and then reads the record
			// once without waiting. If BillCheque returns early, an older record for the order may
			// be what is returned.
			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<Guid, string>("SbpPluginOperations", "SmartGetSbpPaymentUrl", (ctx) =>
			{
				PluginContext.Log.Info("SmartGetSbpPaymentUrl");
				BillCheque(ctx.Item1);
				var data = Storage.GetData(ctx.Item1);
				if (data != null) return data.response?.qr;
				throw new Exception("NOT FOUND");
			}));

			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("SbpPluginOperations", "GetSbpPrepaymentPaymentUrl", (ctx) =>
			{
				PluginContext.Log.Info("GetSbpPrepaymentPaymentUrl " + ctx.Item1);
				// The input is JSON carrying orderId and sum. SetType puts that sum on this
				// plugin's payment item first, so GetSum inside BillCheque returns it. The
				// prepayment flag then makes state_callback record the money as a prepay instead
				// of paying the order.
				var qrRequest = JsonConvert.DeserializeObject<QrRequest>(ctx.Item1);

				SetType(PaymentType, qrRequest.orderId, qrRequest.sum, qrRequest.sum, qrRequest.sum, PluginContext.Operations);
				BillCheque(qrRequest.orderId);
				var data = Storage.GetData(qrRequest.orderId);
				if (data != null) data.prepayment = true;
				Storage.Save();
				if (data != null) return data.response?.qr;
				throw new Exception("NOT FOUND");
			}));

			if (Settings.Default.use_cash_links)
			{
				// Outside single-link mode, one button enters or generates a set of links and
				// another sets or clears the default link.
				if (!Settings.Default.use_single_cashlink)
				{
					subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Втб: Сгенерировать/ввести кассовые ссылки", GenerateCashLinks));
					subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Втб: Кассовая ссылка по умолчанию", ctx =>
					{
						var val = Settings.Default.default_cash_link;
						if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
						{
							// The chooser returns -1 on cancel, and nothing is saved. Choice 0
							// keeps the old value when the keyboard returns null. Choice 1 empties
							// the value, after which ChooseCashlink asks for a link at every bill.
							int result = ctx.vm.ShowChooserPopup(
								"Текущая ссылка: " +
								Settings.Default.default_cash_link +
								"\nВыберите действие",
								new List<string>()
								{
									"Ввести новый номер",
									"Сбросить",
								});
							if (result == -1)
								return;

							if (result == 0)
								val = ctx.vm.ShowKeyboard("Введите идентификатор кассовой ссылки", "", true) ?? val;

							if (result == 1)
								val = "";
						}
						else
							val = ctx.vm.ShowKeyboard("Введите идентификатор кассовой ссылки", "", true);

						Settings.Default.default_cash_link = val;
						Settings.Default.Save();
					}));
				}
				else
				{
					subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Втб: Зарегистрировать кассовую ссылку", ctx =>
					{
						try
						{
							PluginContext.Log.Info("Start GenerateCashLinks");
							// Registers the single stored link's qrcId again. If nothing is
							// stored, the NullReferenceException is caught below and only logged.
							var result = SBP.GenerateCashLinks(CashLinksStorage.GetData().FirstOrDefault().response.data.data.qrcId);

							if (result == null)
							{
								PluginContext.Log.Error("Response timeout on GenerateCashLinks");
							}
							else
							{
								PluginContext.Log.Info("Got response from GenerateCashLinks");
								PluginContext.Log.Info("Message: " + Regex.Unescape(result?.data?.message?.Replace("%", "\\") ?? "OK").Replace('\u0010', ' '));
							}

							ctx.vm.ShowOkPopup("Результат операции", result == null ? "Timeout" : Regex.Unescape(result.data?.message?.Replace("%", "\\") ?? "OK").Replace('\u0010', ' '));
						}
						catch (Exception ex)
						{
							PluginContext.Log.Error(ex.ToString());
						}
						return;
					}));
				}

				// The cash link is chosen before each bill, so BillCheque can read CashLinkNumber.
				subscriptions.Push(PluginContext.Notifications.BeforeOrderBill.Subscribe(ctx =>
				{
					BeforeOrderBill(ctx);
				}));
			}

			paymentProcessor = new VtbSbpPaymentProcessor();
			subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, false, FiscalPaymentTypeGroup.None));

			Helper.Hide();


			// запуск обработки нотификаций об оплате
			// здесь необходим диспатчер / STA поток
			InitializeUiDispatcher();
		}

		/// <summary>
		/// Does nothing while any cafe session is closed. Every exception is logged and swallowed,
		/// so billing goes on regardless.
		/// </summary>
		private void BeforeOrderBill((IOrder Item1, IUser Item2, IOperationService Item3, IViewManager Item4) ctx)
		{
			try
			{
				PluginContext.Log.Info($"SubscribeOnBeforeOrderBill, default CashLink number: {Settings.Default.default_cash_link}, use_cash_links={Settings.Default.use_cash_links}, ct.vm is null == {(ctx.Item4 == null)}");

				if (!PluginContext.Operations.IsAllCafeSessionsOpen())
				{
					PluginContext.Log.Info("CafeSession is closed");
					return;
				}

				if (Settings.Default.use_cash_links)
				{
					ChooseCashlink(ctx.Item4, ctx.Item1);
				}

				PluginContext.Log.Info("Selected CashLink number: " + CashLinkNumber);
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
			}
		}

		#region cashlinks
		/// <summary>
		/// A non-empty default always wins. Otherwise, given a view manager and an order that
		/// already carries this plugin's payment type, the cashier picks a stored number. Returns
		/// false only when that popup is cancelled. In other cases CashLinkNumber keeps its
		/// previous value.
		/// </summary>
		public static bool ChooseCashlink(IViewManager vm, IOrder order)
		{
			if (!string.IsNullOrEmpty(Settings.Default.default_cash_link))
			{
				CashLinkNumber = Settings.Default.default_cash_link;
			}
			else
			{
				if (vm != null)
				{
					var alfaPaymentType = PaymentType;
					if (alfaPaymentType != null && order.Payments.Any(c => c.Type?.Name == alfaPaymentType.Name))
					{
						CashLinkNumber = vm.ShowChooserPopup("Выберите ссылку", CashLinksStorage.GetData().Select(a => a.number).ToList(), a => a);

						//пользователь нажал отмена в попапе
						if (string.IsNullOrEmpty(CashLinkNumber)) return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Action 0 asks the bank for new links, action 1 registers scanned qrcIds, and action 2
		/// stores scanned links locally without a request. The list is cleared before input, so a
		/// cancel midway leaves only the links entered so far in memory and skips Save.
		/// </summary>
		private void GenerateCashLinks((IViewManager vm, IReceiptPrinter rp) ctx)
		{
			int action = ctx.vm.ShowChooserPopup("Выберите действие", new List<string>() { "Генерация новых ссылок", "Ввод ссылок (непривязанный qrcId)", "Ввод ссылок (существующий qrcId)" });
			if (action == -1) return;

			var inputResult = ctx.vm.ShowInputDialog("Введите количество кассовых ссылок", InputDialogTypes.Number) as NumberInputDialogResult;
			if (inputResult == null)
				return;

			CashLinksStorage.RemoveAllData();
			// One pass per requested link. A count of 0 leaves the list empty but still saves,
			// writes the file and prints.
			for (int i = 1; i <= inputResult.Number; i++)
			{
				var link = new CashLink();
				string qr = null;
				string url = null;
				IInputDialogResult dialogResult;
				do
				{
					if (action == 1 || action == 2)
					{
						dialogResult = ctx.vm.ShowExtendedKeyboardDialog(
						"Введите или считайте ссылку", "",
						true, int.MaxValue, false, false, true, true);

						// Input is taken from the card track, then the barcode, then typed text,
						// and falls back to the default link setting. As in the constructor, the
						// last path segment becomes the qrcId. For action 0 qr stays null when
						// passed to GenerateCashLinks.
						qr = (dialogResult as CardInputDialogResult)?.Track2 ?? (dialogResult as BarcodeInputDialogResult)?.Barcode ?? (dialogResult as StringInputDialogResult)?.Result ?? Settings.Default.default_cash_link;

						if (qr.Contains("/"))
						{
							url = qr;
							qr = qr.Split('/').Last();
						}
						if (qr == null) return;
					}
					if (action == 1 || action == 0)
						link.response = SBP.GenerateCashLinks(qr);
					if (action == 2)
						link.response = new QrResponse { data = new GetQrResponse { data = new QrData { qrcId = qr } }, qr = url };

				} while (action == 1 && link.response == null && ctx.vm.ShowYesNoPopup("Не найдена ссылка с qrId: " + qr, "Повторить ввод?"));
				// A link the bank did not register is not kept: the action ends as on a cancel.
				if (link.response == null) return;

				string number;
				// Repeats until the identifier is non-empty and not already stored. An empty entry
				// abandons the whole action.
				while (true)
				{
					number = ctx.vm.ShowKeyboard("Введите идентификатор кассовой ссылки №" + i.ToString(), "", true);

					if (string.IsNullOrEmpty(number))
						return;

					if (!CashLinksStorage.GetData().Any(a => a.number == number))
						break;
					
					ctx.vm.ShowErrorPopup("Уже существует кассовая ссылка с таким идентификатором", null);
				}

				link.number = number;

				CashLinksStorage.GetData().Add(link);
			}

			CashLinksStorage.Save();

			// Each link is written as "number: qr" to a text file in the plugin data folder and
			// listed in the popup. The folder is then opened, and each number with its qrcId is
			// printed as a slip.
			string file = System.IO.Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "Кассовые ссылки.txt");
			string res = "";

			XElement xml = new XElement("doc");
			using (StreamWriter writer = new StreamWriter(file, false))
			{
				foreach (var a in CashLinksStorage.GetData())
				{
					writer.WriteLine(a.number + ": " + a.response.qr);
					res += a.number + ": " + a.response.qr + "\r\n";
					xml.Add(new XElement("left", a.number + ": " + a.response.data.data.qrcId));
				}
			}

			ctx.vm.ShowOkPopup("Кассовые ссылки сгенерированы", "После нажатия кнопки ОК откроется папка с файлом Кассовые ссылки.txt\r\n\r\n" + res);
			Process.Start(System.IO.Path.GetDirectoryName(file));
			ctx.rp.Print(new ReceiptSlip { Doc = xml });
		}
		#endregion

		/// <summary>
		/// While a pass runs, the timer is pushed one hour out so a slow pass is not entered again.
		/// The finally block restores the regular interval even after an error. Only NEW records
		/// that have a response, are not fast-food and are not marked payInProcess are polled.
		/// </summary>
		private void state_callback(object s)
		{
			try
			{
				timer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

				foreach (var a in Storage.GetAllData().Where(a => a.status == OrderStatusEnum.NEW && a.response != null && !a.fastfood && !a.payInProcess).ToList())
				{
					// Example: a record started 6 minutes ago with a 5-minute polling_timeout is
					// saved as CANCELED before the cancel call below.
					if (DateTime.Now.Subtract(a.started) > Settings.Default.polling_timeout)
					{
						a.status = OrderStatusEnum.CANCELED;
						Storage.Save();

						//при отмене платежа нужно обязательно проверить его статус, после чего отменить,
						//иначе есть шанс, что он будет подтвержден до отмены платежа
						string message;
						SBP.CancelAndReturn(a.orderId, out message);
					}
					else
					{
						PluginContext.Log.Info($"Проверяем заказ {a.orderId}");
						// A request whose code was not RQ00000 is closed without asking for its
						// state.
						if (a.response.data.code != "RQ00000")
						{
							a.status = OrderStatusEnum.CANCELED;
							Storage.Save();

							continue;
						}

						// A null reply leaves the record NEW, so the next pass asks again.
						StateResponse response = SBP.GetState(new StateRequest() { qrcId = a.response.data.data.qrcId, paramsId = a.response.data.data.paramsId });
						if (response == null)
						{
							PluginContext.Log.Info($"Ошибка запроса статуса заказа '{a.orderId}'");
							continue;
						}

						GetQrStateResponse state = response.data;
						PluginContext.Log.Info("статус заказа " + (state?.state ?? "<NULL>"));

						// A reply without a state is neither cancelled nor paid here, so the record
						// stays NEW and the pass goes on to the other orders.
						if (state?.state?.ToLower() == "canceled")
						{
							PluginContext.Log.Info("Cancel order");
							a.status = OrderStatusEnum.CANCELED;
							a.state = state;
							Storage.Save();
							continue;
						}

						var order = PluginContext.Operations.TryGetOrderById(a.orderId);
						// "OK" is compared case-sensitively, while cancellation is matched after
						// lower-casing.
						if (state?.state == "OK")
						{
							PluginContext.Log.Info("Заказ успешно оплачен");
							try
							{
								// Prepay path: the ordinary item is removed, an external item of
								// the same type is added, and PAID is saved. ProcessPrepay then
								// receives the first payment item of this type. If a step throws,
								// the handlers below set the record back to NEW, so the next pass
								// retries it.
								if(a.prepayment)
								{
									//обнуляем основную оплату и тем самым отменяем автоматическую печать основного чека
									SetType(PaymentType, a.orderId, 0, 0, 0, PluginContext.Operations);
									//ставим предоплату
									SetType(PaymentType, a.orderId, a.sum, a.sum, a.sum, PluginContext.Operations, true);
									a.status = OrderStatusEnum.PAID;
									a.state = state;
									Storage.Save();
									//проводим внесение этой предоплаты в смену
									PluginContext.Log.Info("Process prepay");
									PluginContext.Operations.ProcessPrepay(PluginContext.Operations.GetOrderById(a.orderId), PluginContext.Operations.GetOrderById(a.orderId).Payments.FirstOrDefault(a1 => a1.Type.Id == PaymentType.Id), PluginContext.Operations.AuthenticateByPin("<PIN>"));
									PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен на сумму " + a.sum, "Alfa", default);
								}
								else
								{
									SetType(PaymentType, a.orderId, a.sum, a.sum, a.sum, PluginContext.Operations);
									a.status = OrderStatusEnum.PAID;
									a.state = state;
									Storage.Save();
									PluginContext.Operations.PayOrder(PluginContext.Operations.GetOrderById(a.orderId), true, PluginContext.Operations.AuthenticateByPin("<PIN>"));
									PluginContext.Operations.AddNotificationMessage("Заказ " + order.Number + " оплачен", "Alfa", default);
								}
								continue;
							}
							catch (ConstraintViolationException ex)
							{
								// The order's and item's statuses are logged, and the record
								// returns to NEW for a retry.
								var item = order.Payments.FirstOrDefault(a1 => a1.Type.Id == PaymentType.Id);

								PluginContext.Log.Error($"Failed to set type in order {order.Id} ({order.Status}) for payment item '{item.Id}' ({item.Status})\r\n{ex.ToString()}");
								a.status = OrderStatusEnum.NEW;
								Storage.Save();
							}
							catch (EntityAlreadyInUseException ex)
							{
								PluginContext.Log.Error(ex.ToString());
								// The order is open for editing elsewhere, so the cashier is
								// warned and the next pass retries.
								PluginContext.Operations.AddWarningMessage("Заказ заблокирован, для добавления оплаты необходимо выйти из режима заказа", "Alfa", default);
								a.status = OrderStatusEnum.NEW;
								Storage.Save();
							}
							catch (Exception ex)
							{
								PluginContext.Log.Error(ex.ToString());
								a.status = OrderStatusEnum.NEW;
								Storage.Save();
							}
						}
						else if (state?.state?.ToLower() == "canceled")
						{
							PluginContext.Log.Info("Выставляем статус CANCELED");
							a.status = OrderStatusEnum.CANCELED;
							a.state = state;
							Storage.Save();
						}
					}
				}
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
			}
			finally
			{
				timer.Change(Settings.Default.interval, Settings.Default.interval);
			}
		}

		/// <summary>
		/// Acts only on orders that carry this plugin's payment type and whose record is neither
		/// PAID nor CANCELED. In fz54 mode it runs BillCheque again and places its footer after the
		/// cheque. Otherwise it delegates to CheckOrderAndReturn, which adds nothing.
		/// </summary>
		public CashCheque CashCheque(Guid orderId)
		{
			var order = PluginContext.Operations.TryGetOrderById(orderId);
			if (order != null)
			{
				var alfaPayment = PaymentType;
				if (alfaPayment != null)
				{
					if (order.Payments.Any(c => c.Type?.Name == alfaPayment.Name))
					{
						PluginContext.Log.Info($"CashCheque {orderId}, use_fz54 {use_fz54}");
						var data = Storage.GetData(orderId);
						if (data != null)
						{ 
							if(data.status == OrderStatusEnum.PAID || data.status == OrderStatusEnum.CANCELED) return null; 
						}

						if (use_fz54)
						{
							return new CashCheque()
							{
								AfterCheque = BillCheque(orderId)?.AfterFooter
							};
						}
						else
						{
							return CheckOrderAndReturn(orderId);
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// If the order is missing or has no item of this type, the pending request goes to
		/// SBP.CancelAndReturn. Errors are logged, and the result is always null.
		/// </summary>
		private static CashCheque CheckOrderAndReturn(Guid orderId)
		{
			try
			{
				var paymentItem = PluginContext.Operations.TryGetOrderById(orderId)?.Payments.FirstOrDefault(a => a.Type.Id == PaymentType.Id);

				if (paymentItem == null)
				{
					//отменяем платеж, чтобы по нему не приходили нотификации об оплате
					string message;
					SBP.CancelAndReturn(orderId, out message);
				}

				Helper.Hide();
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
			}

			return null;
		}

		/// <summary>
		/// Returns a footer element, or null when nothing is to be added to the bill. Every
		/// exception is logged and turned into null, so printing the bill is never blocked.
		/// </summary>
		public BillCheque BillCheque(Guid orderId)
		{
			try
			{
				var order = PluginContext.Operations.GetOrderById(orderId);
				PluginContext.Log.Info("BillCheque " + orderId);
				var data = Storage.GetData(orderId);
				if (data != null)
				{
					if(data.status == OrderStatusEnum.PAID) return null;

					//нужно отменить платеж, иначе после нового запроса создаётся новый qrId и старый ещё может быть оплачен -> ошибка
					string message;
					SBP.CancelAndReturn(orderId, out message);
				}

				decimal sum = GetSum(order);
				PluginContext.Log.Info("Sum is " + sum);

				// A zero sum means nothing is left to pay, for example when other payments already
				// cover the order.
				if (sum == 0) return null;

				PluginContext.Log.Info("Use cashlink: " + Settings.Default.use_cash_links + ", number is " + CashLinkNumber);
				if (Settings.Default.use_cash_links && CashLinkNumber == null) return null;

				var response = SBP.GetQr(order, sum, CashLinkNumber);

				if (response == null) return null;
				// Any code other than RQ00000 is shown to the cashier, and no record is stored.
				if (response.data.code != "RQ00000")
				{
					//обрабатываем экранированные юникодовые символы, заменяем % на \ - чтобы Regex его распознал, как экран
					//и заменяем странный символ 16 пробелом, т.к. рекс его еще воспринимает странно и не может экранировать :)
					PluginContext.Operations.AddNotificationMessage(Regex.Unescape(response.data?.message?.Replace("%", "\\") ?? "ERRROR").Replace('\u0010', ' '), "Alfa");
					return null;
				}

				if (response != null)
				{
					Storage.AddData(new SbpData { 
						orderId = orderId, 
						response = response, 
						sum = sum,
						fastfood = order.IsFastFoodOrder,
						delivery = order.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryByCourier || order.OrderType?.OrderServiceType == OrderServiceTypes.DeliveryByClient
					});

					Storage.Save();
					// Read back from Storage so the printed check below works on the stored record
					// for this order.
					data = Storage.GetData(orderId);

					if (!Settings.Default.use_cash_links)
					{
						// The element names come from the size settings, and each wraps centred
						// text placed before or after the qrcode element.
						XElement before = new XElement(Settings.Default.before_qr_size);
						before.Add(new XElement("center", Settings.Default.before_qr_text));

						XElement after = new XElement(Settings.Default.after_qr_size);
						after.Add(new XElement("center", Settings.Default.after_qr_text));

						XElement doc = new XElement("doc");

						doc.Add(before);

						XElement qr_elem = new XElement("qrcode", response.qr);
						qr_elem.SetAttributeValue("size", Settings.Default.qrsize);

						doc.Add(qr_elem);

						doc.Add(after);

						// The on-screen QR is shown only outside fz54 mode and not for delivery
						// orders.
						if (!use_fz54 && !(order is IDeliveryOrder)) Helper.Show(response.qr, sum);

						//делаем так, чтобы для одного заказа чек печатался только один раз
						//оказывается, что печать может быть даже в двух режимах посРиска, использовать преЧек, на Принтер отчетов
						if (data.printed) return null;
						// Only the first print for a record goes through. The flag is set even
						// when both print modes below are off.
						data.printed = true;

						//режим печати на пречеке (например при печати пречека для доставки)
						if (Settings.Default.print_on_precheque)
						{
							PluginContext.Log.Info("Printing on precheque" + response.qr);
							return new BillCheque { AfterFooter = doc };
						}
						//режим печати на принтере отчетов
						if (Settings.Default.print_on_receipt_printer)
						{
							// Sent straight to the report printer, so nothing is added to the bill
							// itself.
							PluginContext.Operations.Print(PluginContext.Operations.GetReportPrinter(), doc, false);
						}
						else return null;
					}
					else
					{
						// With cash links the QR is the link itself, so the bill only names the
						// link number.
						return new BillCheque { AfterFooter = new XElement("center", "Ссылка для оплаты: " + CashLinkNumber) };
					}
				}
			}
			catch (Exception ex)
			{
				PluginContext.Log.Error(ex.ToString());
			}

			return null;
		}

		/// <summary>
		/// Items are walked in order. Example: ResultSum 1000 with [cash 300, this type 500]
		/// returns 500. With [cash 300] alone it returns 700. With [this type 500, cash 300] it
		/// also returns 500, because later items are not subtracted.
		/// </summary>
		private decimal GetSum(IOrder order)
		{
			decimal resultSum = order.ResultSum;

			foreach (var pi in order.Payments)
			{
				if (pi.Type.Id == PaymentType.Id) return pi.Sum;
				resultSum -= pi.Sum;
			}

			return resultSum;
		}

		/// <summary>
		/// For an existing item of the type, a sum of 0 deletes it and any other sum changes it. A
		/// missing item is added as an external (prepay) item or an ordinary one. A missing item
		/// with sum 0 changes nothing and submits nothing.
		/// </summary>
		public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations, bool prepayment = false)
		{
			var order = PluginContext.Operations.GetOrderById(orderId);
			IEditSession session = operations.CreateEditSession();

			var item = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

			if (item != null)
			{
				if (sum == 0)
				{
					PluginContext.Log.InfoFormat("Delete type {0}", item.Type.Name);
					session.DeletePaymentItem(item, order);
				}
				else
				{
					PluginContext.Log.InfoFormat("Change type {0}", item.Type.Name);
					session.ChangePaymentItemSum(sum, min, max, item, order);
				}
				
				operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
			}
			else
			{
				if (sum != 0)
				{
					if (prepayment)
					{
						PluginContext.Log.InfoFormat("add prepayment type {0}", type.Name);
						session.AddExternalPaymentItem(sum, false, null, null, type, order);
						operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
					}
					else
					{
						PluginContext.Log.InfoFormat("add type {0}", type.Name);
						session.AddPaymentItem(sum, null, type, order);
						operations.SubmitChanges(session, operations.AuthenticateByPin("<PIN>"));
					}
				}
			}
		}

		/// <summary>
		/// Releases every subscription in reverse order of registration, then stops the dispatcher.
		/// </summary>
		public void Dispose()
		{
			while (subscriptions.Count > 0)
			{
				subscriptions.Pop().Dispose();
			}

			ShutdownUiDispatcher();
		}

		/// <summary>
		/// Last screen reported through ScreenChanged.
		/// </summary>
		public static IScreen CurrentScreen { get; set; }

		public static bool cancel { get; set; } = false;

		public void OnNext(IScreen value)
		{
			CurrentScreen = value;
		}

		public void OnError(Exception error)
		{
		}

		public void OnCompleted()
		{
		}

		/// <summary>
		/// Reacts only to updates that leave an order Closed or Deleted.
		/// </summary>
		public void OnNext(EntityChangedEventArgs<IOrder> value)
		{
			if (value.EventType == EntityEventType.Updated)
			{
				if (value.Entity.Status == OrderStatus.Closed || value.Entity.Status == OrderStatus.Deleted)
				{
					CheckOrderAndReturn(value.Entity.Id);
				}
			}
		}

		//был баг Crash on main thread: Initialization error. Check inner exceptions for details.
		//поэтому для окон используем отдельный диспатчер
		private static void InitializeUiDispatcher()
		{
			// If an Application already exists, its dispatcher is used and no thread is started.
			if (Application.Current != null) return;

			using (var uiThreadStartedSignal = new ManualResetEvent(false))
			{
				var thread = new Thread(() =>
				{
					// Explicit shutdown mode keeps the dispatcher alive when windows close. The
					// Startup handler signals the waiting constructor once and then detaches
					// itself.
					var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }; 
					
					// Subscribe to the Startup event of the Application.
					StartupEventHandler startupHandler = null;
					startupHandler	= (s, e) =>
					{
						// Set the event to signaled to free up the main thread after the UI dispatcher for this thread has started.
						uiThreadStartedSignal.Set();
						app.Startup -= startupHandler;
					};
					app.Startup += startupHandler;

					app.Run();
				});

				// Configure the thread to be STA (required for the UI) and start it.
				thread.SetApartmentState(ApartmentState.STA);
				// WaitOne blocks the constructor until the dispatcher is running. The signal is
				// disposed only after that wait.
				thread.Start();

				// Wait here until the UI dispatcher has started.
				uiThreadStartedSignal.WaitOne();
			}
		}

		private static void ShutdownUiDispatcher()
		{
			// Queues the shutdown asynchronously. The Run call on the dispatcher thread then
			// returns and the thread ends.
			Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
		}
	}
}
