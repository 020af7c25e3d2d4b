/*
 * Mirrors MetaGameService energy into a text label. It subscribes while enabled and unsubscribes
 * on disable, and checks for the service instance each time.
 */
using UnityEngine;
using UnityEngine.UI;

class SimpleEnergyLabel : MonoBehaviour
{
    [SerializeField]
    private Text energyLabel;

    private void OnEnable()
    {
        if (MetaGameService.HasInstance)
        {
            MetaGameService.Instance.EnergyUpdated += OnEnergyChange;
            // Called right away so the label is correct without waiting for the next energy
            // change.
            OnEnergyChange(MetaGameService.Instance.Energy);
        }
    }

    private void OnDisable()
    {
        if (MetaGameService.HasInstance)
        {
            MetaGameService.Instance.EnergyUpdated -= OnEnergyChange;
        }
    }

    private void OnEnergyChange(int newEnergyValue)
    {
        energyLabel.text = newEnergyValue.ToString();
    }
}
