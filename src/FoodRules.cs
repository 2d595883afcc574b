/*
 * Sorts a food by its health, stamina and eitr: none if all are zero or less, otherwise eitr,
 * health, stamina or balanced, checked in that order.
 */
namespace CraftingTiers
{
  //Sorts a food by which of health, stamina and eitr it mainly gives, or by giving them in balance.
  public static class FoodRules
  {
    public static FoodKind KindOf(float health, float stamina, float eitr)
    {
      if (health <= 0f && stamina <= 0f && eitr <= 0f) return FoodKind.None;
      if (health < eitr / 2f && stamina < eitr / 2f) return FoodKind.Eitr;
      // For example, 50, 20, 0 falls past the eitr check, and 20 < 25 makes it Health.
      if (stamina < health / 2f) return FoodKind.Health;
      if (health < stamina / 2f) return FoodKind.Stamina;
      return FoodKind.Balanced;
    }
  }
}
