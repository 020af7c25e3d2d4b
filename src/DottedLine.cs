/*
 * Draws a dotted line from this object to a target. It creates the dots once, places them at even
 * steps every frame and hides them all when there is no target.
 */
using System.Collections.Generic;
using UnityEngine;

public class DottedLine : MonoBehaviour
{
    public GameObject DotPrefab;
    public Transform Target;
    List<GameObject> dots = null;
    private int numDots = 15;

    void Awake()
    {
        dots = new List<GameObject>();
        // The <= bound creates numDots + 1 dots, so both endpoints get a dot.
        for (int i = 0; i <= numDots; i++)
        {
            GameObject go = GameObject.Instantiate(DotPrefab) as GameObject;
            go.transform.parent = this.transform;
            go.GetComponent<SpriteRenderer>().sortingOrder = -101;
            dots.Add(go);
        }
    }

    void Update()
    {
        var p2 = Target == null ? transform.position : Target.position;

        for (int i = 0; i <= numDots; i++)
        {
            dots[i].SetActive(Target != null);
            // Linear interpolation: with 15 steps, dot 5 sits one third of the way from this
            // position to the target.
            dots[i].transform.position = transform.position * (numDots - i) / numDots + p2 * i / numDots;
        }
    }
}
