/*
 * Asset for one gacha banner; GachaRoller.Roll picks from lootPool by rarity weight, skipping null
 * entries.
 */
using System.Collections.Generic;
using UnityEngine;

public class GachaBannerData : ScriptableObject
{
    [Header("--- BANNER ---")]
    public string bannerTitle = "REQUISITION";
    public string bannerSubtitle = "";
    public Texture2D bannerCoverArt;
    public int spinCost = 1000;

    [Header("--- LOOT POOL ---")]
    public List<GachaItemEntry> lootPool = new List<GachaItemEntry>();
}
