/*
 * Paywall shown when the player lacks energy. It offers two ways to get honey: exchanging coins or
 * watching a video. PrepareForShow records the energy required and fills the labels from format
 * strings captured from their authored text. IsCompleted compares current energy with that
 * requirement, and OnRewardGiven grants the video reward.
 */
using UnityEngine;
using UnityEngine.UI;

public class NotEnoughEnergyMenu : PaywallMenu
{
    public Text CurrencyExchangeLabel;
    public Text VideoAdLabel;
    public CanvasGroup currencyExchangeGroup;
    public GameObject energyLabelPrefab;
    public GameObject currencyLabelPrefab;
    public Text eventCostLabel;
    public GameObject eventCostObject;

    public void ExchangeCurrencyForHoney()
    {
        // On any access refusal nothing is spent. Being offline opens the reconnect dialog, and
        // other refusals show a popup whose OK button retries the connection.
        AlphaGame.AccessAbility access = SingletonBehaviour<AlphaGame>.Instance.CanSpendOrBuyCoins();
        if (access != AlphaGame.AccessAbility.Available)
        {
            if (access == AlphaGame.AccessAbility.NotOnline)
            {
                SingletonBehaviour<AlphaGame>.Instance.antiTimeScumming.ForceReconnectDialog();
            }
            else
            {
                string msg = AlphaGame.GetCantAccessMessage(access, "buy honey");

                new PopUpDialogRequest("nointernet-nohoneyex", msg, PopUpPriority.Info)
                    .WithYesLabel("OK", PopUpIcon.Check)
                    .WithCallback(SingletonBehaviour<AlphaGame>.Instance.internet.RequestRetry)
                    .Commit();
            }

            return;
        }

        EnergyController controller = SingletonBehaviour<AlphaGame>.Instance.energyController;
        var mgs = MetaGameService.Instance;

        int cost = controller.ExchangeCurrencyCost;

        if (mgs.Currency < cost)
        {
            // For example, a cost of 50 opens the store with "You need 50 coins to exchange for
            // honey."
            SingletonBehaviour<AlphaMenu>.Instance.OpenStoreOnSuccess(true, "You need "
                + cost + " coins to exchange for honey.");
        }
        else
        {
            mgs.PayForItem(MetaGameService.BoughtItem.EnergyExchange, cost);
            // The reward is passed negated, the same sign convention OnRewardGiven uses for the
            // video reward.
            mgs.PayEnergyForItem(MetaGameService.BoughtItem.EnergyExchange, -controller.ExchangeReward);
            SingletonBehaviour<SoundManager>.Instance.PurchaseComplete.Play();
        }
    }

    private bool ShowRequiredEnergyAndForceNonZero;

    public void PrepareForShow(int requiredEnergy, bool showRequiredEnergyAndForceNonZero)
    {
        ShowRequiredEnergyAndForceNonZero = showRequiredEnergyAndForceNonZero;

        // Stored before anything else because IsCompleted reads it.
        this.requiredEnergy = requiredEnergy;

        PrepareForShow();

        if (showRequiredEnergyAndForceNonZero)
        {
            eventCostObject.SetActive(true);
            eventCostLabel.text = requiredEnergy.ToString();
        }
        else
        {
            eventCostObject.SetActive(false);
        }

        // The formats are captured once, on the first show, because later shows overwrite the
        // label text. The video label uses {0} for the reward, and the exchange label uses {0} for
        // the cost and {1} for the reward.
        if (videoLabelFormat == null)
        {
            videoLabelFormat = VideoAdLabel.text;
        }

        if (currencyExchangeFormat == null)
        {
            currencyExchangeFormat = CurrencyExchangeLabel.text;
        }

        EnergyController c = SingletonBehaviour<AlphaGame>.Instance.energyController;
        VideoAdLabel.text = string.Format(videoLabelFormat, c.RewardForWatchingVid);
        CurrencyExchangeLabel.text = string.Format(currencyExchangeFormat, c.ExchangeCurrencyCost, c.ExchangeReward);
    }

    protected override void OnRewardGiven()
    {
        int energyNeed = SingletonBehaviour<AlphaGame>.Instance.energyController.RewardForWatchingVid;
        MetaGameService.Instance.PayEnergyForItem(MetaGameService.BoughtItem.VideoReward, -energyNeed);
    }

    protected override bool IsCompleted()
    {
        // When the requirement is 0 and the caller didn't force a non-zero requirement, the menu
        // never completes. Otherwise, for example, a requirement of 5 with 4 energy is not
        // complete.
        if (!ShowRequiredEnergyAndForceNonZero && requiredEnergy == 0)
        {
            return false;
        }

        return MetaGameService.Instance.Energy >= requiredEnergy;
    }

    protected override void Awake()
    {
        base.Awake();

        // Passing false to SetParent keeps the prefab's local layout under this menu.
        GameObject energyLabel = Instantiate(energyLabelPrefab);
        energyLabel.transform.SetParent(transform, false);

        GameObject currencyLabel = Instantiate(currencyLabelPrefab);
        currencyLabel.transform.SetParent(transform, false);
    }

    private string videoLabelFormat;
    private string currencyExchangeFormat;
    private int requiredEnergy;
}
