  /*
   * A fixed catalogue of label sheets. All holds every entry, Find picks one by its Id, and Plain
   * tells the generic sheets without a product apart from the branded ones.
   */
  using System.Linq;

  namespace RetroFluxer.Services;

  /// <summary>Etikettenbogen für Diskettenetiketten: Kennung, Diskettengröße, Produkte, gleichwertige Produkte,
  /// US-Letter-Bogen und Maße (Etikett, Ränder, Abstände, Falz).</summary>
  public sealed record LabelStock(string Id, string Inch, string Products, string Same, bool Letter, double Width, double Height,
      double Left, double Top, double GapX, double GapY = 0, double Fold = 0)
  {
      /// <summary>
      /// A sheet without product names, such as the four at the end of All, is a generic format.
      /// </summary>
      public bool Plain => Products.Length == 0;

      /// <summary>
      /// Returns null for an unknown Id; the Ids in All are unique, so at most one entry matches.
      /// </summary>
      public static LabelStock? Find(string id) => All.FirstOrDefault(s => s.Id == id);

      /// <summary>
      /// The trailing arguments are GapY and Fold and default to 0 when omitted; for example,
      /// "z4740" gives GapY 0 and Fold 16. Inch is kept as text with a decimal comma, such as
      /// "3,5".
      /// </summary>
      public static readonly LabelStock[] All =
      {
          new("z4738", "3,5", "Zweckform 4738, Herma 4353", "Avery Zweckform 4739, 4798, 6026, 6029; Herma 4204–4207, 4354, 8803, 8839", false, 70, 50.8, 25, 21.5, 20),
          new("z3669", "3,5", "Zweckform 3669, Herma 4278", "Herma 4618, 5055", false, 70, 50.8, 0, 21.5, 0),
          new("l7666", "3,5", "Avery L7666, J8666", "Avery J8766", false, 70, 52, 23.35, 18.5, 23.3),
          new("z4740", "3,5", "Zweckform 4740, Herma 4355", "Avery Zweckform 4741; Herma 4356", false, 70, 67.73, 25, 13.04, 20, 0, 16),
          new("z3661", "3,5", "Zweckform 3661, Herma 4279", "Herma 4617", false, 70, 67.73, 0, 13.04, 0, 0, 16),
          new("l7664", "3,5", "Avery L7664", "", false, 70, 71.97, 17.93, 4.57, 34.14, 0, 18),
          new("l7162", "5,25", "Avery L7162, Herma 4267", "Herma 5075, 8808, 8859", false, 99.06, 33.87, 4.67, 13.03, 2.54),
          new("h4619", "5,25", "Herma 4619", "Herma 4672, 4815, 4822", false, 96.52, 33.87, 8.48, 13.03, 0),
          new("l7663", "5,25", "Avery L7663", "", false, 119.38, 33.76, 45.31, 13.48, 0),
          new("a6490", "3,5", "Avery 6490 (Letter)", "", true, 68.26, 50.8, 3.18, 12.7, 2.4),
          new("a5196", "3,5", "Avery 5196, 8196 (Letter)", "", true, 69.85, 69.85, 3.18, 12.7, 0, 6.35, 17),
          new("a5197", "5,25", "Avery 5197 (Letter)", "", true, 101.6, 38.1, 3.96, 25.4, 4.76),
          // Bögen ohne Herstellerprodukt
          new("35", "3,5", "", "", false, 70, 52, 0, 0, 10),
          new("35w", "3,5", "", "", false, 70, 70, 0, 0, 10, 0, 16),
          new("525", "5,25", "", "", false, 95, 35, 0, 0, 0),
          new("sleeve", "5,25", "", "", false, 168, 258, 0, 0, 60)
      };
  }
