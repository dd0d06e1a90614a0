using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitAddin.Core;
using Serilog;

namespace RevitAddin;

/// <summary>
/// Picks the family that carries a type's Revit body material, and keeps that material honest
/// when a person changes the section.
/// </summary>
/// <remarks>
/// <para>
/// A family's Structural Material is one stored value for every width in it, so the family
/// rests on the section it was authored as. Minting keeps the person's geometry by design, which
/// put the body material on the type where the family's own width editor could not reach it. A
/// type that edits only its width keeps the placing material, so nothing returns to the AI on a
/// size edit.
/// </para>
/// <para>
/// A person's material on the type or on the instance is authoritative and is not rewritten; an
/// exact symbol preserves it because it names a reusable assignment. A person's picks are read
/// back through <see cref="RevitFramingMaterial.StatedMaterial"/>, so moving a hanger keeps the
/// wood the person chose.
/// </para>
/// </remarks>
internal static class RevitFramingMaterial
{
  /// <summary>
  /// A generated family types its material's body here; no family the person loads has ever
  /// carried a parameter of this name.
  /// </summary>
  /// <remarks>
  /// The canonical schedulable body material is <c>GENERIC_MATERIAL_PARAM</c> ("Structural Material"),
  /// but it must stay removable on generated types so the material can retype to any stock section
  /// (see the table note of <see cref="RevitFramingFamilyXml"/>). A distinctly named,
  /// non-shared family parameter carries the body material instead. Schedules of these types key
  /// on this name directly, folded through <see cref="RevitScheduleField.NameAliases"/>.
  /// </remarks>
  internal const string BodyMaterialParameterName = "Lanlafen AI Body Material";

  /// <summary>
  /// The symbol a framing family of <paramref name="material"/>'s class should be placed as, from
  /// the same selector the command path uses.
  /// </summary>
  /// <remarks>
  /// Framing reaches the canonical structural catalog through this selector. Null when the
  /// expected material names no class or when no candidate fits; the caller decides what that means.
  /// </remarks>
  public static FamilySymbol? PreferredSymbol(IReadOnlyList<FamilySymbol> scoped, FramingMaterial? material)
  {
    // A material with no class cannot scope the catalog, so this returns before any symbol's facts
    // are built.
    if (material?.Class is null) return null;

    var facts = FramingFamilyChoice.Preferred(
        material,
        scoped.Select(Facts));
    // The chosen facts were built from these same symbols, so a symbol with that family and type
    // name is always present; First takes the first one if names repeat.
    return facts is null ? null : scoped.First(symbol => Matches(symbol, facts));
  }

  /// <summary>The exact non-placeholder body material, or null under placeholder policy.</summary>
  public static FamilySymbol? ExactSymbol(
      Document doc,
      CreateBeamCommand command,
      ILogger log) =>
      command.ISection is not null ? null : ExactSymbol(doc, Stated(command), log, framingIntent: true);

  /// <summary>The exact non-placeholder body material, or null under placeholder policy.</summary>
  public static FamilySymbol? ExactSymbol(
      Document doc,
      CreateColumnCommand command,
      ILogger log) =>
      command.ISection is not null || Stated(command) is not { } stated
        ? null
        : ExactSymbol(doc, stated, log, framingIntent: true);

  /// <summary>
  /// The exact non-placeholder body material for a rectangular design, whether stated or proposed.
  /// </summary>
  public static FamilySymbol? ExactRectangle(
      Document doc,
      FramingDesign design,
      ILogger log) =>
      ExactSymbol(
          doc,
          new StatedMember(
              StructuralMember.Beam,
              design.Material,
              design.Family,
              design.TypeName,
              design.WidthMeters,
              design.DepthMeters),
          log,
          framingIntent: false,
          requiresNativeRectangle: true);

  /// <summary>
  /// The generated family the caller should mint instead of a stock section for a beam whose stock
  /// section could not take a stated or replicated material, and null when the pick keeps its
  /// section.
  /// </summary>
  public static FamilySymbol? OwnFamilyInsteadOf(
      Document doc,
      CreateBeamCommand command,
      SymbolSizeSubstitution? pick,
      ILogger log) =>
      command.ISection is not null
      || !StructuralFamilyFit.TakesOwnFamily(pick, ChoiceMaterialOf(command))
          ? null
          : ExactSymbol(doc, Stated(command), log, framingIntent: false);

  /// <summary>
  /// The generated family the caller should mint instead of a stock section that dressed the
  /// column fine but cannot carry the material.
  /// </summary>
  public static FamilySymbol? OwnFamilyInsteadOf(
      Document doc,
      CreateColumnCommand command,
      SymbolSizeSubstitution? pick,
      ILogger log) =>
      command.ISection is not null || Stated(command) is not { } stated
      || !StructuralFamilyFit.TakesOwnFamily(pick, stated.Material)
          ? null
          : ExactSymbol(doc, stated, log, framingIntent: false);

  /// <summary>
  /// The material the person stated with its name resolved to a thin shell, or null at rest, so
  /// the choice and the mint see the same fact.
  /// </summary>
  public static FramingMaterial? ChoiceMaterialOf(CreateColumnCommand command) => Stated(command)?.Material;

  /// <summary>
  /// The material the person stated with its name resolved to a thin shell, or null at rest.
  /// </summary>
  public static FramingMaterial? ChoiceMaterialOf(CreateBeamCommand command) => Stated(command).Material;

  /// <summary>What a round column falls back to, and whether that fallback is a new symbol.</summary>
  /// <remarks>
  /// One answer rather than an exception per ask: the mint itself must not raise past a
  /// constructed structural column, which is placed already. The symbols are handed over along
  /// with the decision so the caller costs no second walk of the family library.
  /// </remarks>
  internal readonly record struct RoundColumnResolution(FamilySymbol Symbol, bool MintRequired)
  {
  }

  /// <summary>
  /// Decides the fallback for a round column whose catalog pick drew a rectangle, or null when
  /// the pick holds.
  /// </summary>
  public static RoundColumnResolution? ResolveRoundColumn(
      Document doc,
      CreateColumnCommand command,
      ILogger log)
  {
    // Only a structural round column with no I-section and no stated family or type falls back
    // here; anything else keeps the catalog pick.
    if (!command.IsCircularSection
        || command.ColumnKind != ColumnKind.Structural
        || command.ISection is not null
        || !command.Family.IsEmpty || !command.TypeName.IsEmpty) return null;

    var material = ChoiceMaterialOf(command);
    var opening = command.EffectiveSectionWidthMeters;
    var inches = RevitProjectUnitsReader.MintsInInches(doc);
    var symbols = RevitCreatorSupport.FamilySymbolsOf(doc)
      .Where(symbol => symbol.Category?.Id.Value == (long)BuiltInCategory.OST_StructuralColumns)
      .ToArray();
    var existing = symbols.Select(RoundCandidate).ToArray();
    var template = RevitRectangularFramingFamily.TemplateInstalled(doc, StructuralMember.Column);

    // The same project-unit flag and template check as the rectangular path, so both plan against
    // one inch-or-metric reading.
    var plan = RoundColumnPlanning.Decide(material, opening, existing, template, inches);
    // PlaceExact and MintFrom reuse a symbol already in the library, and only MintFrom needs a new
    // type. Create has loaded a finished family, so no mint follows; a failed load gives null. Any
    // other plan also gives null.
    return plan switch
    {
      RoundColumnPlan.PlaceExact place => new(
          symbols.First(symbol => Matches(symbol, place.Type)), false),
      RoundColumnPlan.MintFrom mint => new(
          symbols.First(symbol => Matches(symbol, mint.Type)), true),
      RoundColumnPlan.Create create => RevitRectangularFramingFamily.Load(doc, create.Family, log) is
      { } minted ? new(minted, false) : null,
      _ => null,
    };
  }

  private static RoundColumnCandidate RoundCandidate(FamilySymbol symbol)
  {
    var info = RevitFamilyParams.ToSymbolInfo(symbol);
    // A section counts as square when width and height differ by at most 0.001 m. For example,
    // 0.300 and 0.3005 give size 0.300, while 0.300 and 0.400 give null. A missing height leaves
    // the width as the size.
    var size = info.WidthMeters is { } width && info.HeightMeters is { } height && Math.Abs(width - height) > 0.001
      ? null
      : info.WidthMeters;
    // A candidate is resizable only when both width and height can be written; one writable axis
    // is not enough.
    var resizable = RevitFamilyParams.IsSymbolDimensionWritable(symbol, SymbolDimension.Width)
        && RevitFamilyParams.IsSymbolDimensionWritable(symbol, SymbolDimension.Height);

    return new(
        Facts(symbol),
        RevitFamilyParams.IsCircularSection(symbol),
        size,
        resizable);
  }

  /// <summary>
  /// A beam always yields a stated member, so the beam overloads dereference it without a null
  /// check.
  /// </summary>
  private static StatedMember Stated(CreateBeamCommand command)
  {
    return new StatedMember(
        StructuralMember.Beam,
        StructuralFamilyFit.ChoiceMaterial(command.Material, command.DslTypeName),
        command.Family,
        command.TypeName,
        command.CrossSectionWidthMeters,
        command.CrossSectionDepthMeters);
  }

  private static StatedMember? Stated(CreateColumnCommand command)
  {
    // A non-structural column states nothing, so every column entry point that needs a stated
    // member returns null for it.
    if (command.ColumnKind != ColumnKind.Structural) return null;
    return new StatedMember(
        StructuralMember.Column,
        StructuralFamilyFit.ChoiceMaterial(command.Material, command.DslTypeName),
        command.Family,
        command.TypeName,
        command.EffectiveSectionWidthMeters,
        command.EffectiveSectionDepthMeters);
  }

  private static FamilySymbol? ExactSymbol(
      Document doc,
      StatedMember stated,
      ILogger log,
      bool framingIntent,
      bool requiresNativeRectangle = false)
  {
    var (member, material, family, typeName, width, depth) = stated;
    // Whitespace counts as blank, so an exact pick only happens when the person named neither a
    // family nor a type and the material has a class.
    if (material?.Class is null || !string.IsNullOrWhiteSpace(family.Value)
        || !string.IsNullOrWhiteSpace(typeName.Value)) return null;

    var category = member == StructuralMember.Column
      ? (long)BuiltInCategory.OST_StructuralColumns
      : (long)BuiltInCategory.OST_StructuralFraming;
    var mintsInInches = RevitProjectUnitsReader.MintsInInches(doc);
    // In rectangle mode, only the families that RectangularFramingFamily names for this material
    // and size are candidates. Otherwise the whole library is scanned, then filtered to the
    // member's category.
    var symbols = (requiresNativeRectangle
        ? RectangleCandidates(doc, stated, mintsInInches)
        : RevitCreatorSupport.FamilySymbolsOf(doc))
      .Where(symbol => symbol.Category?.Id.Value == category)
      .ToArray();

    // In rectangle mode the template is offered only when no native rectangle exists, so an
    // existing family wins over loading a new one.
    var template = (!requiresNativeRectangle || symbols.Length == 0)
        && RevitRectangularFramingFamily.TemplateInstalled(doc, member);
    var plan = FramingFamilyPlanning.Decide(
        material,
        width,
        depth,
        symbols.Select(Facts).ToArray(),
        template,
        member,
        mintsInInches,
        framingIntent,
        requiresNativeRectangle);
    return plan switch
    {
      FramingFamilyPlan.PlaceExact place => symbols.First(symbol => Matches(symbol, place.Type)),
      FramingFamilyPlan.Create create => RevitRectangularFramingFamily.Load(doc, create.Family, log),
      _ => null,
    };
  }

  private static IEnumerable<FamilySymbol> RectangleCandidates(
      Document doc,
      StatedMember stated,
      bool inches)
  {
    // When For returns null there are no candidate names, and the result is empty instead of null.
    return RectangularFramingFamily
        .For(stated.Material, stated.WidthMeters, stated.DepthMeters, stated.Member, inches, true)?
        .FamilyNames
        .SelectMany(name => RevitCreatorSupport.FamilySymbolsNamed(doc, name))
      ?? [];
  }

  /// <summary>
  /// Places a component of a generated family, typing its Revit body material from the person's
  /// choice or, failing that, from the symbol's renderable shell.
  /// </summary>
  /// <param name="stated">The material the person gave with its name resolved to a thin shell.</param>
  /// <param name="sink">A person's safeguard of intent being overridden by Lanlafen's part choice.</param>
  /// <param name="log">Diagnostics for a struck placement.</param>
  public static void Place(
      Document doc,
      FamilyInstance instance,
      FamilySymbol placed,
      StatedMaterial stated,
      IInapplicableIntentSink? sink,
      ILogger log) =>
      Draw(doc, instance, placed, stated, null, null, sink, log);

  /// <summary>
  /// Keeps the body material true after the instance's type changes.
  /// </summary>
  /// <remarks>
  /// Only the symbol changed, so a person's addition to the type survives by construction.
  /// </remarks>
  public static void Retype(
      Document doc,
      FamilyInstance instance,
      FamilySymbol placed,
      StatedMaterial stated,
      ElementId? before,
      IInapplicableIntentSink? sink,
      ILogger log) =>
      Draw(doc, instance, placed, stated, RevitPlacedTypeStamp.Read(instance), before, sink, log);

  /// <summary>The instance's own Revit body material, so an instance setting edit can discard it.</summary>
  public static ElementId MaterialOf(FamilyInstance instance) =>
      MaterialParameterOf(instance)?.AsElementId() ?? ElementId.InvalidElementId;

  /// <summary>The structural material most specifically applied to the instance.</summary>
  /// <remarks>
  /// Null is the no-parameter runtime boundary; an invalid <see cref="ElementId"/> means a real
  /// visible By-Category reset.
  /// </remarks>
  public static StructuralMaterialLive? Read(FamilyInstance instance)
  {
    var parameter = MaterialParameterOf(instance);
    // A missing parameter, or one that does not hold an ElementId, is the no-parameter boundary
    // and gives null rather than a By-Category reading.
    if (parameter is null || parameter.StorageType != StorageType.ElementId) return null;
    return Read(
        instance.Document,
        parameter.AsElementId(),
        !parameter.IsReadOnly);
  }

  /// <summary>The instance parameter Lanlafen AI owns on its generated body-material geometry.</summary>
  private static Parameter? MaterialParameterOf(FamilyInstance instance)
  {
    // Generated families carry the body material on their own named parameter; any other family
    // uses the built-in structural material parameter.
    return OwnsBodyMaterial(instance)
      ? BodyMaterialParameterOf(instance)
      : instance.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
  }

  internal static Parameter? OwnedBodyMaterialParameterOf(FamilyInstance instance) =>
      OwnsBodyMaterial(instance) ? BodyMaterialParameterOf(instance) : null;

  private static bool OwnsBodyMaterial(FamilyInstance instance) =>
      instance.Symbol?.Family is { } family && RevitMintedTypeStamp.IsMintedByFennoRa(family);

  /// <summary>
  /// Exactly one matching parameter is required. Take(2) stops after a second match, and two or
  /// more give null rather than guessing between them.
  /// </summary>
  private static Parameter? BodyMaterialParameterOf(FamilyInstance instance) =>
      instance.GetParameters(BodyMaterialParameterName)
        .Where(parameter =>
            parameter.IsShared is false
            && parameter.StorageType == StorageType.ElementId
            && parameter.Definition.GetDataType() == SpecTypeId.Reference.Material)
        .Take(2)
        .ToArray() is [{ } exact] ? exact : null;

  private static StructuralMaterialLive? Read(
      Document doc,
      ElementId id,
      bool writable)
  {
    // An invalid id is a real By-Category setting with blank name and id. An id that does not
    // resolve to a Material gives null.
    return id == ElementId.InvalidElementId
      ? new StructuralMaterialLive("", "", writable)
      : doc.GetElement(id) is Material material
      ? new StructuralMaterialLive(material.Name, material.UniqueId, writable)
      : null;
  }

  /// <summary>
  /// Writes Lanlafen AI's fact about an instance whose current material a safeguard compared with
  /// its last write.
  /// </summary>
  /// <param name="stated">The AI's fact about the instance.</param>
  /// <param name="sink">Where overridden intent is reported.</param>
  /// <returns>False when the write is not ours to make or did not land.</returns>
  public static bool Write(
      Document doc,
      FamilyInstance instance,
      StatedMaterial stated,
      IInapplicableIntentSink? sink)
  {
    // With no stated material, current and the reading stay null, so the method returns false
    // without touching the document.
    var (_, material, lastWritten, member) = stated;
    var current = material is null ? null : instance.Symbol;
    var reading = current is null ? null : Read(instance);
    if (reading is not { Writable: true }) return false;
    var record = RevitPlacedTypeStamp.Read(instance);

    // A material already in place needs no transaction and no report.
    if (reading.Holds(material)) return true;
    // A value that differs from the last one written here was set by a person, so it is left
    // alone.
    if (!reading.IsLastWritten(lastWritten, record)) return false;
    using var transaction = RevitDocumentWriteGuard.NewTransaction(
        doc,
        FennoRaTransactionName.For(TransactionOp.Apply, "Structural Material", stated.SourceName));

    transaction.Start();
    RevitInPlaceWrite.Suppress(transaction);
    var parameter = MaterialParameterOf(instance);
    var asset = SetAssignment(doc, parameter, material!);
    if (asset is null) return false;
    // A missing record starts blank so the stamp can still carry the new material's id.
    RevitPlacedTypeStamp.Mark(
        instance,
        (record ?? new PlacedTypeRecord("", null, null)) with { MaterialUid = asset.UniqueId });
    // The override is reported only after the commit lands, so a rolled-back write reports
    // nothing.
    if (transaction.Commit() != TransactionStatus.Committed) return false;
    Report(sink, stated.SourceName, FramingFamilyChoice.MissingFamilyIntent(
        stated.SourceName,
        material!,
        Facts(current!),
        member));
    return true;
  }

  private static void Draw(
      Document doc,
      FamilyInstance instance,
      FamilySymbol placed,
      StatedMaterial stated,
      PlacedTypeRecord? previous,
      ElementId? before,
      IInapplicableIntentSink? sink,
      ILogger log)
  {
    var stated_ = stated.Material;

    // Printed material beats stated: a person's assignment is data, not the AI's to overwrite.
    var parameter = MaterialParameterOf(instance);
    // Only Retype passes a previous value, so a person's material can only be held across a type
    // change, never on first placement.
    if (before is not null
        && PersonsMaterial(doc, before, stated, previous) is { } held)
    {
      // Losing the person's material silently is worse than failing the type change, so a failed
      // restore throws.
      if (!SetMaterialId(parameter, before))
      {
        throw new InvalidOperationException($"Revit could not keep the Structural Material '{held}' during the type change.");
      }

      log.Information(
          "forward apply: {Member} {Name} keeps the Structural Material '{Material}' a person set",
          stated.Member,
          stated.SourceName,
          held);
      Report(sink, stated.SourceName, stated.Material is { } materialValue
        ? FramingFamilyChoice.KeptMaterialIntent(
            stated.SourceName,
            materialValue,
            held)
        : null);
      // The stamp keeps the AI's last written id rather than the person's, so a later write still
      // sees the person's value as not its own.
      RevitPlacedTypeStamp.Mark(instance, placed, previous?.MaterialUid ?? string.Empty);
      return;
    }

    // No stated material means nothing to write; the stamp records whatever the parameter already
    // holds.
    if (stated_ is null)
    {
      // At rest the generated part brings no distinct body material of its own.
      sink?.ReportClean(stated.SourceName, "structural_material");
      RevitPlacedTypeStamp.Mark(instance, placed, MaterialUidOf(doc, parameter));
      return;
    }

    // The material the person stated is the Revit-native body material.
    var missing = FramingFamilyChoice.MissingFamilyIntent(
        stated.SourceName,
        stated_,
        Facts(placed),
        stated.Member);

    var asset = SetAssignment(doc, parameter, stated_);
    if (asset is not null)
    {
      Report(sink, stated.SourceName, missing);
    }
    else if (OwnsBodyMaterial(instance))
    {
      throw new InvalidOperationException(
          $"Revit could not write the generated family's instance body material '{stated_.Name}'.");
    }
    else
    {
      // The instance parameter could not take the material, so it stays with the type. Say where
      // it stopped instead of letting the person wonder why they chose it.
      log.Warning(
          "forward apply: {Member} {Name} keeps its type's material: '{Family} : {Type}' holds Structural Material on the type",
          stated.Member,
          stated.SourceName,
          placed.Family.Name,
          placed.Name);
      Report(
          sink,
          stated.SourceName,
          (missing ?? FramingFamilyChoice.MaterialOnTypeIntent(
            stated.SourceName,
            stated_,
            Facts(placed)))!);
    }

    // The stamp records the material actually written, or else the one the parameter still holds.
    RevitPlacedTypeStamp.Mark(
        instance,
        placed,
        asset?.UniqueId ?? MaterialUidOf(doc, parameter));
  }

  /// <summary>
  /// A Revit Structural Material assignment not made by the AI, or null.
  /// </summary>
  /// <remarks>
  /// Only a type change can leave one, so the caller asks once that the assignment differs from
  /// the last one it wrote.
  /// </remarks>
  private static string? PersonsMaterial(
      Document doc,
      ElementId current,
      StatedMaterial stated,
      PlacedTypeRecord? previous)
  {
    // Read only for comparison, so writability does not matter here.
    var reading = Read(doc, current, false);
    // The value is not the person's when it cannot be read, when it equals the stated material, or
    // when it equals the AI's last write. A blank name means By Category.
    return reading is null || reading.Holds(stated.Material)
        || reading.IsLastWritten(stated.LastWritten, previous)
      ? null
      : reading.Name.Length > 0 ? reading.Name : "By Category";
  }

  /// <summary>
  /// Points a structural-material parameter at Lanlafen's reusable named assignment.
  /// </summary>
  /// <remarks>
  /// Revit stores the value as an ElementId. The library material is resolved by name and shade so
  /// rerunning the same fact reuses the same Revit material.
  /// </remarks>
  private static Material? SetAssignment(
      Document doc,
      Parameter? parameter,
      FramingMaterial material)
  {
    // Read-only or non-ElementId parameters are refused before a library material is resolved or
    // created.
    if (parameter is null || parameter.IsReadOnly
        || parameter.StorageType != StorageType.ElementId) return null;
    var id = RevitMaterialResolver.ResolveOrCreate(doc, material.Name, material.Appearance);
    // A resolved id that is not a Material, or a set that does not land, both give null so the
    // caller treats the write as failed.
    if (doc.GetElement(id) is not Material asset || !SetMaterialId(parameter, id)) return null;
    return asset;
  }

  /// <summary>
  /// Restores an element-material parameter to its captured library material ID.
  /// </summary>
  private static bool SetMaterialId(Parameter? parameter, ElementId id) =>
      parameter is not null
      && parameter.StorageType == StorageType.ElementId
      && (parameter.AsElementId().Value == id.Value
        || (!parameter.IsReadOnly && parameter.Set(id)));

  /// <summary>
  /// Gives an empty id when there is no parameter or when the value is By Category or not a
  /// Material.
  /// </summary>
  private static string MaterialUidOf(Document doc, Parameter? parameter) =>
      parameter?.AsElementId() is { } id && doc.GetElement(id) is Material material
      ? material.UniqueId
      : string.Empty;

  /// <summary>An override the caller's errors bag will keep for the foreman to read back.</summary>
  private static void Report(
      IInapplicableIntentSink? sink,
      string sourceName,
      InapplicableIntent? finding)
  {
    // A null finding clears any earlier report for this element's structural material instead of
    // leaving it stale.
    if (finding is null)
    {
      sink?.ReportClean(sourceName, "structural_material");
    }
    else
    {
      sink?.Report(finding);
    }
  }

  /// <summary>
  /// Symbols are matched on family and type name alone.
  /// </summary>
  private static bool Matches(FamilySymbol symbol, FramingFamilyFacts facts) =>
      symbol.Family.Name == facts.FamilyName && symbol.Name == facts.TypeName;

  private static FramingFamilyFacts Facts(FamilySymbol symbol) =>
      new(
          symbol.Family.Name,
          symbol.Name,
          FramingMaterial.ClassOfRevitType(symbol.Family.StructuralMaterialType.ToString()),
          RevitMintedTypeStamp.IsMintedByFennoRa(symbol));

  /// <summary>What one structural member stated and its size.</summary>
  /// <param name="Member"><see cref="StructuralMember.Beam"/> or <see cref="StructuralMember.Column"/>.</param>
  /// <param name="Material">The class to scope the candidates by.</param>
  /// <param name="Family">A stated exact family name, or blank.</param>
  /// <param name="TypeName">A stated exact type name, or blank.</param>
  /// <param name="WidthMeters">The stated outer width, or the framing's representative axis.</param>
  /// <param name="DepthMeters">The stated outer depth, or the framing's representative axis.</param>
  private sealed record StatedMember(
      StructuralMember Member,
      FramingMaterial? Material,
      RevitName Family,
      RevitName TypeName,
      double WidthMeters,
      double DepthMeters);

  /// <summary>
  /// What a stated material means for the family's one Structural Material.
  /// </summary>
  /// <param name="SourceName">The foreman's name for the element.</param>
  /// <param name="Material">
  /// The non-placeholder body material the foreman named, with library classification; null
  /// means the AI did not set a material, and the generated shell stays.
  /// </param>
  /// <param name="LastWritten">The material AI last wrote, taken from the outcome on file.</param>
  /// <param name="Member"><see cref="StructuralMember.Beam"/> or <see cref="StructuralMember.Column"/>.</param>
  public sealed record StatedMaterial(
      string SourceName,
      FramingMaterial? Material,
      FramingMaterial? LastWritten,
      StructuralMember Member)
  {
    /// <summary>What a framing command's <paramref name="framing"/> states and printed last time.</summary>
    public static StatedMaterial Of(IElementCommand framing, IElementCommand? lastWritten) =>
        framing switch
        {
          CreateBeamCommand beam => Of(beam, lastWritten),
          CreateMemberCommand member => Of(member, lastWritten),
          _ => throw new ArgumentException(
              $"'{framing.Kind}' is not framing",
              nameof(framing)),
        };

    /// <summary>What a beam stated and printed last time.</summary>
    public static StatedMaterial Of(
        CreateBeamCommand beam,
        IElementCommand? lastWritten = null) => new(
            beam.SourceName, beam.Material, (lastWritten as CreateBeamCommand)?.Material, StructuralMember.Beam);

    /// <summary>What a member stated and printed last time.</summary>
    public static StatedMaterial Of(
        CreateMemberCommand member,
        IElementCommand? lastWritten = null) => new(
            member.SourceName, member.Material, (lastWritten as CreateMemberCommand)?.Material, StructuralMember.Beam);

    /// <summary>What a column stated and printed last time.</summary>
    public static StatedMaterial Of(
        CreateColumnCommand column,
        IElementCommand? lastWritten = null) => new(
            column.SourceName, column.Material, (lastWritten as CreateColumnCommand)?.Material, StructuralMember.Column);
  }
}
