namespace BrateTor.Game.Render;

/// <summary>The shop buildings a retail lot can hold, small, medium and large, then the mid-wealth ones.</summary>
public enum ShopBuilding
{
    CornerShop, GasStation, FastFood, CafeOrDiner,
    ShopRow, GasConvenience, Restaurant, Pharmacy, AutoService,
    StripMall, Grocery, CarDealership, GardenCenter,
    Boutique, Bistro, Arcade, MarketHall, LifestyleCenter, FineGrocer,
}
