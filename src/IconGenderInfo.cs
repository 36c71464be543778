/*
 * Holds an icon sprite plus separate male and female icon ids.
 */
using UnityEngine;

public class IconGenderInfo : MonoBehaviour
{
    [SerializeField] internal UISprite IconSprite;
    internal int IconIdM;
    internal int IconIdF;
}
