using GalaSoft.MvvmLight.Command;
using ALNEVIO.RSProduction.Data.Client.Model;
using ALNEVIO.RSProduction.Framework.Infrastructure.Threading;
using ALNEVIO.RSProduction.Framework.UI.ViewModel;
using Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using ALNEVIO.RSProduction.Framework.UI.Model;

namespace Module.WPFUI.Framework.UI.ViewModel
{

    /// <summary>
    /// Generelt version för beräkning av kostnader, miljövärden och inköpt energi
    /// från GridPowerData
    /// </summary>
    public class PowerAnalyzerViewModel : ViewModelBase
    {
        private readonly IUnityContainer container;
        private readonly IEnvironment environment;
        private readonly IDispatcherHelper dispatcherHelper;
        private bool aboutToSendEvent;
        private DateTime loadTotalDate;
        private IPowerCalculator loadingCalculator;
        private DateTime loadProductionDate;
        private DateTime loadWasteDate;
        private int view;
        private DateTime selectedEndDate;
        private DateTime selectedStartDate;
        private TimePeriod selectedGroupByPeriod;
        private DateTime selectionChangedDate;
        private readonly BlurEffect blur = new BlurEffect { Radius = 20 };
        private bool detailsEnabled;
        private Effect detailsDisabledEffect;
        private bool totalsVisible;
        private bool productionVisible;
        private bool wasteVisible;
        private bool priceAndEnergyVisible;
        private bool powerVisible;

        /// <summary>
        /// A range with details. Outside this range the query will use larger intervals than 15 minutes.
        /// Avoid singel days since this will activate the users sensitivity to small discrepancies of interval.
        /// Tests with user needs a week
        /// </summary>
        private TimeSpan MaxDetailInterval = new TimeSpan(7, 0, 0, 0);
        public List<TimePeriod> GroupByPeriods { get; set; }
        public List<ArticleData> ArticleData { get; set; } = new List<ArticleData>();

        #region Beräknade värden för vy
        /// <summary>
        /// Hämtar valutasymbol för beräkningarna från energiinställningarna
        /// Strängen används för presentation i datamodell
        /// </summary>
        public string Currency
        {
            // Falls back to "-" when no setting exists; the setters are empty so two-way bindings
            // do not fail.
            get => environment.Settings.EnergySettings.PriceCurrency?.ToString() ?? "-";
            set { }
        }

        public string EmissonLocation
        {
            get => environment.Settings.EnergySettings.EmissionLocation?.ToString() ?? "-";
            set { }
        }
        public string DeliveryArea
        {
            get => environment.Settings.EnergySettings.ElectricityDeliveryArea?.ToString() ?? "-";
            set { }
        }
        public string Amount
        {
            get => "pcs";
            set { }
        }

        public string CurrencyPerAmount
        {
            get => Currency + "/" + Amount;
            set { }
        }

        public string CurrencyPerKWh
        {
            get => Currency + "/kWh";
            set { }
        }

        #endregion beräknade värden

        #region Period & Interval range selection

        /// <summary>
        /// Söker data i intervallet oavsett detailsEnabled & detailVisible
        /// Övriga presenteras med PeriodStart Pv PeriodEnd, som centrerats runt detta intervall
        /// </summary>
        public DateTime SelectedStartDate
        {
            get => selectedStartDate;
            set
            {
                selectedStartDate = value;
                SendSelectionChangedEvent();
            }
        }

        public DateTime SelectedEndDate
        {
            get => selectedEndDate;
            set
            {
                selectedEndDate = value;
                SendSelectionChangedEvent();
            }
        }


        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public DateTime VisiblePeriodStart { get; set; }
        public DateTime VisiblePeriodEnd { get; set; }
        public TimeSpan MinSelectionRange { get; set; }

        #endregion Period & Interval range selection

        #region Weigth & Price
        public PowerResults Data { get; set; }
        public double TotalkWh { get; set; }
        public double TotalMaxWatt { get; set; }
        public double TotalCO2e { get; set; }
        public double TotalCost { get; set; }
        public TimePeriod SelectedGroupByPeriod
        {
            get
            {
                return selectedGroupByPeriod;
            }
            set
            {
                selectedGroupByPeriod = value;
                // A new period is a new selection, so the data is loaded again grouped by it.
                SendSelectionChangedEvent();

            }
        }
        #endregion Weigth & Price

        #region Relay Commands
        public RelayCommand ShowTotals { get; private set; }
        public RelayCommand ShowProduction { get; private set; }
        public RelayCommand ShowWaste { get; private set; }
        public RelayCommand ShowPriceAndEnergy { get; private set; }
        public RelayCommand ShowPower { get; private set; }
        public bool DetailsEnabled
        {
            get
            {
                return detailsEnabled;
            }

            set
            {
                detailsEnabled = value;
                NotifyPropertyChanged("DetailsEnabled");
            }
        }
        public Effect DetailsDisabledEffect
        {
            get
            {
                return detailsDisabledEffect;
            }

            set
            {
                detailsDisabledEffect = value;
                NotifyPropertyChanged("DetailsDisabledEffect");
            }
        }
        #endregion

        #region Visibility

        public bool PowerVisible
        {
            get
            {
                return powerVisible;
            }
            set
            {
                powerVisible = value;
                NotifyPropertyChanged("PowerVisible");
            }
        }

        public bool TotalsVisible
        {
            get
            {
                return totalsVisible;
            }
            set
            {
                totalsVisible = value;
                NotifyPropertyChanged("TotalsVisible");
            }
        }
        public bool ProductionVisible
        {
            get
            {
                return productionVisible;
            }

            set
            {
                productionVisible = value;
                NotifyPropertyChanged("ProductionVisible");
            }
        }
        public bool WasteVisible
        {
            get
            {
                return wasteVisible;
            }

            set
            {
                wasteVisible = value;
                NotifyPropertyChanged("WasteVisible");
            }
        }
        public bool PriceAndEnergyVisible
        {
            get
            {
                return priceAndEnergyVisible;
            }

            set
            {
                priceAndEnergyVisible = value;
                NotifyPropertyChanged("PriceAndEnergyVisible");
            }
        }
        #endregion Visibility

        /// <summary>
        /// Konstruktor för hela Analyze vyn
        /// </summary>
        public PowerAnalyzerViewModel(IUnityContainer container, IEnvironment environment) : base(container)
        {
            //Initiera
            this.container = container;
            this.environment = environment;
            dispatcherHelper = container.Resolve<IDispatcherHelper>();


            // The start is limited by the licensed history days, but never earlier than the fixed
            // date below; the later of the two wins.
            DateTime from = DateTime.Now.Date.AddDays(-environment.LicenseHandler.RSEnergyLicense.DataHistoryDays); // Cap vid databasens gräns, eftersom queryt skall köras.
            DateTime lowEnough = new DateTime(2023, 2, 22);  // vald för att nå data från Benchmark-01
            DateTime st = new DateTime(Math.Max(from.Ticks, lowEnough.Ticks)); // Fick fel pga tajt tidsgräns -gammal databas.
            DateTime et = DateTime.Now.Date;

            PeriodStart = st;
            // End is extended one day so the whole current day stays selectable.
            PeriodEnd = et.AddDays(1);
            VisiblePeriodStart = et.AddMonths(-1);
            VisiblePeriodEnd = et;
            MinSelectionRange = TimeSpan.FromHours(1);
            // Backing fields are set directly to avoid starting a delayed calculation before
            // construction finishes.
            selectedEndDate = DateTime.Now;     // sätter intervallets slut
            selectedStartDate = selectedEndDate.AddDays(-1);    // sätter intervallets start, 1 dag innan slutet
            selectionChangedDate = DateTime.Now;

            ShowTotals = new RelayCommand(() => SwitchView(1));
            ShowProduction = new RelayCommand(() => SwitchView(2));
            ShowWaste = new RelayCommand(() => SwitchView(3));
            ShowPriceAndEnergy = new RelayCommand(() => SwitchView(4));
            ShowPower = new RelayCommand(() => SwitchView(5));
            // Also starts the first calculation, because SwitchView always ends with Calculate.
            SwitchView(1);// initiera vyn med vald inställning och starta beräkningar
        }

        /// <summary>
        /// Startar beräkning av kostnad, utsläpp mm för vald tidsperiod
        /// Beräkningsslingans avslutande åtgärder är i LoadTotalDone
        /// </summary>
        public void Calculate()
        {
            var calculator = container.Resolve<IPowerCalculator>();
            Action call = null;
            // Only loads when the selection changed after the last completed load, so view
            // switches and period changes without a new selection do not reload.
            if (selectionChangedDate > loadTotalDate)
                call = () => { calculator.LoadData(selectedStartDate, selectedEndDate, GetPeriod(), DetailsEnabled, LoadTotalDone); };
            if (call != null)
            {
                loadingCalculator = calculator;
                IsBusy = true;
                Task.Run(call);
            }
        }

        /// <summary>
        /// Anropas från beräkningsloopen för att initiera nästa steg i den
        /// Beräknar också samordnade värden för den Vald tidsperiod
        /// </summary>
        public void LoadTotalDone(IPowerCalculator calculator)
        {
            // All bound properties are updated on the UI thread; the finally block clears IsBusy
            // even if reading the results throws. A load that a newer one replaced is dropped, so
            // it neither overwrites the newer results nor clears IsBusy while that one runs.
            dispatcherHelper.Invoke(() =>
            {
                if (calculator != loadingCalculator)
                    return;
                try
                {
                    // The stamp is taken at completion, so a selection changed while loading is
                    // older than this and will not trigger a reload.
                    loadTotalDate = DateTime.Now;
                    Data = calculator.Data;
                    //Powerdata skall finnas här
                    NotifyPropertyChanged("Data");

                    // A new list replaces the old one so bindings see a new reference after the
                    // notification.
                    ArticleData = new List<ArticleData>();
                    foreach (var i in calculator.Data.ProducingUnitData)
                    {
                        ArticleData.AddRange(i.ArticleData);
                    }
                    NotifyPropertyChanged("ArticleData");

                    TotalCO2e = Data.TotalCO2e;
                    TotalCost = Data.TotalCost;
                    TotalkWh = Data.TotalkWh;
                    TotalMaxWatt = Data.TotalMaxWatt;

                    NotifyPropertyChanged("TotalCO2e");
                    NotifyPropertyChanged("TotalCost");
                    NotifyPropertyChanged("TotalkWh");
                    NotifyPropertyChanged("TotalMaxWatt");
                }

                finally
                {
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Exactly one of the five visibility flags is true for values 1 to 5; other values leave
        /// the flags unchanged but still recalculate.
        /// </summary>
        private void SwitchView(int view)
        {
            this.view = view;
            switch (view)
            {
                case 1:
                    TotalsVisible = true;
                    ProductionVisible = false;
                    WasteVisible = false;
                    PriceAndEnergyVisible = false;
                    PowerVisible = false;
                    break;
                case 2:
                    TotalsVisible = false;
                    ProductionVisible = true;
                    WasteVisible = false;
                    PriceAndEnergyVisible = false;
                    PowerVisible = false;
                    break;
                case 3:
                    TotalsVisible = false;
                    ProductionVisible = false;
                    WasteVisible = true;
                    PriceAndEnergyVisible = false;
                    PowerVisible = false;
                    break;
                case 4:
                    TotalsVisible = false;
                    ProductionVisible = false;
                    WasteVisible = false;
                    PriceAndEnergyVisible = true;
                    PowerVisible = false;
                    break;
                case 5:
                    TotalsVisible = false;
                    ProductionVisible = false;
                    WasteVisible = false;
                    PriceAndEnergyVisible = false;
                    PowerVisible = true;
                    break;
            }
            Calculate();
        }
        private void SetStatus(bool value)
        {
            DetailsEnabled = value;
            // The blur is shown when details are off; null removes the effect.
            DetailsDisabledEffect = (value ? null : blur);
        }

        private TimeSpan GetPeriod()
        {
            TimeSpan r = selectedEndDate - selectedStartDate;
            // Side effect: detail views are enabled or blurred here, so every Calculate call
            // refreshes that state before loading.
            SetStatus(r <= MaxDetailInterval);

            // Resolution in minutes equals the range in whole days, rounded up and capped at 60.
            // Example: 7.2 days gives 8-minute buckets, 90 days gives 60. A chosen group-by
            // period is used instead.
            var minutes = Math.Min(Math.Ceiling(r.TotalDays),60);
            return selectedGroupByPeriod?.Period ?? TimeSpan.FromMinutes(minutes);
        }
        /// <summary>
        /// Skickas alltid en 2:a gång pga min/max spread och automatik av vy
        /// Timern gör skillnad, minskar den säkert på antalet beräkningar.
        /// </summary>
        private void SendSelectionChangedEvent()
        {
            if (!aboutToSendEvent)
            {
                selectionChangedDate = DateTime.Now;
                aboutToSendEvent = true;

                // The 10 ms delay collapses setter calls that arrive together into one Calculate;
                // while the flag is set, further changes are not timestamped again.
                Task.Factory.StartNew(() => { Thread.Sleep(10); }).ContinueWith((x) =>
                {
                    dispatcherHelper.Invoke(() =>
                    {
                        Calculate();
                        // The flag is cleared on the UI thread after Calculate, so changes made
                        // during the delay still fall into this one recalculation.
                        aboutToSendEvent = false;
                    });
                });
            }
        }
    }
}
