/*
 * Replaces BWIC opening family instances, taken from a loaded Revit link or from the current
 * model, with local wall-hosted family instances sized and positioned to match them.
 * ExecuteInternal first gets a licence permit and the source instances. It pairs each source with
 * the nearest straight, vertical, parallel basic wall within 2 m in plan, then passes these
 * candidates to a review dialog that returns per-wall-type rules, a parameter map and allowances.
 * Inside one outer transaction, each source gets its own sub-transaction that creates or reuses a
 * sized type, places a hosted instance, copies parameters, matches orientation, checks the sizes,
 * aligns the centre and tags the result. A shared set of tracking keys, a cache of generated types
 * and a set of counters link the iterations and feed the final summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace Torvino.BWICExchange
{
    /// <summary>
    /// Manual mode is required because the command opens and commits its own Transaction instead of
    /// relying on one that Revit supplies.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class ExchangeBwicCommand : IExternalCommand
    {
        /// <summary>
        /// This is a plan-distance limit in metres. It is converted to internal feet before the
        /// wall search results are tested against it.
        /// </summary>
        private const double MaxHostDistanceMetres = 2.0;
        private static readonly string[] SourceWidthParameterNames =
        {
            "Width",
            "Opening Width",
            "Structural Opening Width",
            "BWIC_SO_Width"
        };
        private static readonly string[] SourceHeightParameterNames =
        {
            "Height",
            "Opening Height",
            "Structural Opening Height",
            "BWIC_SO_Height"
        };
        /// <summary>
        /// FindDepth reads these names in order, first on the instance and then on its type.
        /// </summary>
        private static readonly string[] SourceDepthParameterNames =
        {
            "Depth",
            "Wall Thickness",
            "Thickness"
        };

        /// <summary>
        /// This is the Revit entry point. It runs in individual mode, so only the picked linked
        /// instance is exchanged, and no batch preview is shown.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return ExecuteInternal(commandData, ref message, elements, false, individual: true);
        }

        /// <summary>
        /// The mapped link, seed and master let a caller skip picking and choosing. When report is
        /// set, the result text goes to the caller instead of a dialog. currentModel reads sources
        /// from the active document instead of a link.
        /// </summary>
        internal Result ExecuteInternal(ExternalCommandData commandData, ref string message, ElementSet elements, bool showBatchPreview, RevitLinkInstance mappedLink = null, FamilyInstance mappedSeed = null, FamilySymbol mappedMaster = null, Action<string> report = null, bool individual = false, bool currentModel = false)
        {
            // The permit is disposed when the method exits. Its Quota caps the number of
            // placements, and Complete is only reached after the outer transaction commits.
            using var permit = Licensing.AcquireExchange(individual);
            if (permit == null) return Result.Cancelled;
            var uiDocument = commandData.Application.ActiveUIDocument;
            // Without an active UI document there is no model to read or change, so the command
            // ends as cancelled.
            if (uiDocument == null) return Result.Cancelled;
            var activeDocument = uiDocument.Document;

            try
            {
                // Picking is skipped when a seed is supplied. Pressing Esc throws the cancel
                // exception handled at the end of this method.
                Reference sourceReference = mappedSeed == null ? uiDocument.Selection.PickObject(currentModel ? ObjectType.Element : ObjectType.LinkedElement, "Select one source opening / BWIC family instance") : null;
                // For a linked pick, the reference's ElementId is the link instance in the host
                // document. The element inside the link is read through LinkedElementId below.
                RevitLinkInstance linkInstance = currentModel ? null : mappedLink ?? activeDocument.GetElement(sourceReference.ElementId) as RevitLinkInstance;
                // This exception, like the others in the try block, reaches the general catch at
                // the end and is shown as an error dialog with a Failed result.
                if (!currentModel && linkInstance == null) throw new InvalidOperationException("Select an instance in a loaded Revit link.");

                Document linkDocument = currentModel ? activeDocument : linkInstance.GetLinkDocument();
                if (linkDocument == null) throw new InvalidOperationException("The source link is unloaded.");

                // For a linked pick, the element is looked up in the link document by
                // LinkedElementId. For a local pick, it is looked up in the active document by
                // ElementId.
                FamilyInstance sourceOpening = mappedSeed ?? (currentModel ? activeDocument.GetElement(sourceReference.ElementId) : linkDocument.GetElement(sourceReference.LinkedElementId)) as FamilyInstance;
                if (sourceOpening?.Symbol == null)
                    throw new InvalidOperationException("The source must be a family instance.");

                // This key records where a source came from. For a link it is the link instance's
                // UniqueId. For the current model it is the "LOCAL:" prefix plus the project
                // information UniqueId. It becomes part of every tracking key and is passed to the
                // metadata writer.
                string currentSourceKey = currentModel ? "LOCAL:" + activeDocument.ProjectInformation.UniqueId : linkInstance.UniqueId;
                string sourceFamily = sourceOpening.Symbol.FamilyName;
                // In the current model, instances that already carry the tracking entity written
                // by the placement loop are removed. Replacements generated earlier are therefore never taken as
                // new sources.
                List<FamilyInstance> sourceInstances = individual ? new List<FamilyInstance> { sourceOpening } : FamilyBatch.Collect(linkDocument, sourceOpening); if (currentModel) sourceInstances = sourceInstances.Where(i => !i.GetEntity(FamilyBatch.TrackingSchema()).IsValid()).ToList();
                if (sourceInstances.Count == 0)
                    throw new InvalidOperationException("No source BWIC instances were found.");

                if (showBatchPreview)
                {
                    // The dialog is only shown when showBatchPreview is set. Cancel returns before
                    // any wall search, review or model change.
                    var confirmation = new TaskDialog("ELVENEX Pro — BWIC Exchange - Import All & Exchange")
                    {
                        MainInstruction = $"Exchange all instances of family: {sourceFamily}",
                        MainContent =
                            $"Source: {(currentModel ? "Current model" : linkInstance.Name)}\n" +
                            $"Instances found: {sourceInstances.Count}\n" +
                            $"Family types found: {sourceInstances.Select(i => i.Symbol.Id).Distinct().Count()}\n\n" +
                            "All instances of this exact family in the selected link instance will be considered, including those outside the active view. Choose the local replacement family next. Existing tracked replacements will be skipped. Unsupported instances will be listed in the result."
                    };
                    confirmation.CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel;
                    if (confirmation.Show() != TaskDialogResult.Ok) return Result.Cancelled;
                }

                // Only one-level-based hosted family types are offered. They are sorted by family
                // name and then type name, so the FirstOrDefault below picks the alphabetically
                // first type when no master is supplied.
                var localSymbols = new FilteredElementCollector(activeDocument)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(IsHostedCandidate)
                    .OrderBy(x => x.FamilyName)
                    .ThenBy(x => x.Name)
                    .ToList();

                var masterSymbol = mappedMaster ?? localSymbols.FirstOrDefault();

                // Walls without a location curve are dropped here. Curved, non-basic or slanted
                // walls remain and are rejected per source further down.
                var localWalls = new FilteredElementCollector(activeDocument)
                    .OfClass(typeof(Wall))
                    .Cast<Wall>()
                    .Where(wall => wall.Location is LocationCurve)
                    .ToList();

                // With no walls, no source could ever be hosted, so the run stops before the
                // review dialog opens.
                if (localWalls.Count == 0)
                    throw new InvalidOperationException("No local walls were found in the active project.");

                // Link coordinates are mapped into host coordinates by this transform. Identity
                // keeps current-model points unchanged.
                Transform linkTransform = currentModel ? Transform.Identity : linkInstance.GetTotalTransform();
                // For example, 2 m becomes 2 / 0.3048 ≈ 6.5617 internal feet.
                double maxDistance = UnitUtils.ConvertToInternalUnits(MaxHostDistanceMetres, UnitTypeId.Meters);

                // This list holds one candidate per source, in source order, including failed
                // ones, so the review dialog can show every source.
                var openings = new List<OpeningCandidate>();
                foreach (var candidate in sourceInstances)
                {
                    var item = new OpeningCandidate { Source = candidate };
                    try
                    {
                        // If the centre lookup throws, the catch stores the message and Centre
                        // stays null. The placement loop then counts that source as having no
                        // measurable centre.
                        item.Centre = FamilyGeometryCenter.Center(candidate);
                        // Both the centre and the facing vector are moved into host coordinates
                        // before the search, because the walls are in the host model. The search's
                        // insertion point is discarded, and the projection is computed again
                        // during placement.
                        var near = FindNearestWallPlanar(localWalls, linkTransform.OfPoint(item.Centre), linkTransform.OfVector(candidate.FacingOrientation), out _, out var distance);
                        item.Wall = near;
                        item.Distance = distance;
                        // Distance is measured in plan. Sources that fail here keep a null Wall
                        // and an error message, and are counted again in the placement loop.
                        if (item.Wall == null || distance > maxDistance)
                        {
                            item.Error = "No local wall within the supported host distance";
                            item.Wall = null;
                        }
                        else if (item.Wall.WallType.Kind != WallKind.Basic || item.Wall.CrossSection != WallCrossSection.Vertical || !(item.Wall.Location is LocationCurve wallLocation) || !(wallLocation.Curve is Line))
                        { item.Error = "Only straight, vertical basic host walls are supported"; item.Wall = null; }
                    }
                    catch (Exception exc)
                    {
                        item.Error = exc.Message;
                    }
                    openings.Add(item);
                }

                // The review receives every candidate and the fallback master. Its Rules, Map and
                // Allowances drive everything that follows, and it is disposed when the method
                // exits.
                using var review = new ProReview(activeDocument, openings, sourceOpening, masterSymbol);
                if (review.ShowDialog(new RevitWindow(commandData.Application.MainWindowHandle)) != DialogResult.OK)
                    return Result.Cancelled;
                // Rules are keyed by wall type id. An empty set means every wall type
                // was skipped in the review.
                if (review.Rules.Count == 0)
                {
                    if (report != null) report("All wall types skipped. No placement or generated types."); else TaskDialog.Show("ELVENEX Pro — BWIC Exchange", "All wall types skipped. No replacements or generated types were created.");
                    return Result.Cancelled;
                }
                // The first rule's symbol is used only for the activation below. Each source
                // takes its own rule's symbol in the placement loop.
                masterSymbol = review.Rules.Values.First().Symbol;
                int created = 0;
                int generatedTypesCreated = 0;
                int generatedTypesReused = 0;
                int skippedAlreadyTracked = 0;
                int skippedUnmapped = 0;
                int skippedNoOpeningWidth = 0;
                int skippedNoSourceCentre = 0;
                int skippedNoLocalWall = 0;
                int failed = 0;
                // This set holds the keys already tagged in the document. It grows after each placement, so a
                // source repeated in the same run is skipped the second time.
                HashSet<string> alreadyTracked = FamilyBatch.Existing(activeDocument);
                var issues = new List<string>();
                // Lookups are case-insensitive. An entry is only written after a committed
                // placement. A cached type that is no longer a valid object falls through to the
                // name lookup again.
                var generatedTypesByGeometry = new Dictionary<string, FamilySymbol>(StringComparer.OrdinalIgnoreCase);

                // There is one outer transaction for the whole run. If Revit rejects its commit,
                // every placement in the run is discarded, even those whose sub-transactions
                // committed.
                using (var transaction = new Transaction(activeDocument, "ELVENEX Pro — BWIC Exchange - Center-to-center placement"))
                {
                    transaction.Start();
                    // The handler is attached to the outer transaction only, so its errors list
                    // describes a rejected final commit.
                    var diagnostics = new PlacementFailureHandler();
                    // The preprocessor collects failure messages. They are reported below when
                    // the outer commit does not succeed.
                    transaction.SetFailureHandlingOptions(transaction.GetFailureHandlingOptions().SetClearAfterRollback(true).SetFailuresPreprocessor(diagnostics));

                    // Activation must happen inside the transaction. The Regenerate call makes the
                    // activated type usable for later placement.
                    if (!masterSymbol.IsActive)
                    {
                        masterSymbol.Activate();
                        activeDocument.Regenerate();
                    }

                    foreach (var source in sourceInstances)
                    {
                        // openings holds one entry per source, added above, so the lookup always
                        // finds a match.
                        try
                        {                            var current = openings.First(x => x.Source.Id == source.Id);
                            // A null Wall covers every failure from the wall search and any
                            // exception raised there. Only a null Centre tells a centre failure
                            // apart from a host failure.
                            if (current.Wall == null)
                            {
                                if (current.Centre == null) skippedNoSourceCentre++; else skippedNoLocalWall++;
                                AddIssue(issues, $"Source {source.Id.Value}: unsupported / no host. {current.Error}");
                                continue;
                            }
                            WallRule rule;
                            // Rules are looked up by the wall type's id value. A wall type left
                            // out in the review skips the source and records an issue.
                            if (!review.Rules.TryGetValue(current.Wall.GetTypeId().Value, out rule)) { skippedUnmapped++; AddIssue(issues, $"Source {source.Id.Value}: skipped — wall type not enabled."); continue; }
                            // masterSymbol is reassigned for each source, so the type name, the
                            // geometry key and the tracking family id all follow this source's
                            // rule.
                            masterSymbol = rule.Symbol;
                            // The key joins the source location, the source element's UniqueId and
                            // the target family's UniqueId. Exchanging the same source to a
                            // different family therefore produces a new key.
                            string tracking = FamilyBatch.Key(currentSourceKey, source.UniqueId, masterSymbol.Family.UniqueId);
                            // Already-tracked sources are counted but not listed as issues.
                            if (alreadyTracked.Contains(tracking)) { skippedAlreadyTracked++; continue; }
                            // Breaking here leaves the remaining sources out of every counter, so
                            // the summary totals can add up to fewer than the source count.
                            if (created >= permit.Quota) { AddIssue(issues, "Trial allowance reached. Remaining source elements were not exchanged. Open My Licence to subscribe."); break; }

                            // The mapped sizes arrive in internal feet. They are turned into
                            // millimetres only for Apply and back again. For example,
                            // 3.2808 ft × 304.8 = 1000 mm; an allowance then changes that to 1050
                            // mm, which is 3.4449 ft again.
                            double openingWidth = review.Map.Width(source);
                            double openingHeight = review.Map.Height(source);
                            bool widthFound = true;
                            bool heightFound = true;
                            // Allowances are chosen per candidate. Their Apply step also returns
                            // the lateral position and elevation offsets used below.
                            var allow = review.Allowances(current);
                            (openingWidth, openingHeight, double positionMm, double elevationMm) = allow.Apply(openingWidth * 304.8, openingHeight * 304.8);
                            // The two divisions return the adjusted millimetre sizes to internal
                            // feet, which the mapped target parameters and the final size check
                            // expect.
                            openingWidth /= 304.8;
                            openingHeight /= 304.8;
                            TryGetLengthFromInstanceOrType(source, SourceDepthParameterNames, out double sourceDepthInternal, out string sourceDepthParameter);
                            // An allowance or a mapped value that brings a size to zero or below
                            // ends up here, and no sub-transaction is started.
                            if (!widthFound || !heightFound || openingWidth <= 0 || openingHeight <= 0)
                            {
                                skippedNoOpeningWidth++;
                                AddIssue(issues,
                                    $"Source {source.Id.Value}: " +
                                    $"Width/Height could not be read. " +
                                    $"Width={widthFound}, Height={heightFound}");
                                continue;
                            }

                            // The centre is read again for placement. If it comes back null here,
                            // the source is counted as having no centre, not as having no wall.
                            XYZ sourceCenter = FamilyGeometryCenter.Center(source);
                            if (sourceCenter == null)
                            {
                                skippedNoSourceCentre++;
                                AddIssue(issues, $"Source {source.Id.Value}: " + "no insertion point could be determined.");
                                continue;
                            }

                            XYZ sourcePoint = linkTransform.OfPoint(sourceCenter);
                            Wall nearestWall = current.Wall;
                            XYZ nearestInsertionPoint;
                            var wallCurve = nearestWall.Location as LocationCurve;
                            Line wallLine;
                            // The wall was chosen before the modal review. If its location is no
                            // longer a line, the source fails instead of being placed against
                            // stale geometry.
                            if (wallCurve == null || (wallLine = wallCurve.Curve as Line) == null) throw new InvalidOperationException("Reviewed wall hosting changed. Reopen the command.");
                            var wallProjection = wallLine.Project(sourcePoint) ?? throw new InvalidOperationException("Cannot project onto the reviewed wall.");
                            // X and Y come from the projection onto the wall's location line, and
                            // Z comes from the source. For example, a source at (10, 5, 3) and a
                            // wall line along y = 0 give (10, 0, 3).
                            nearestInsertionPoint = new XYZ(wallProjection.XYZPoint.X, wallProjection.XYZPoint.Y, sourcePoint.Z);
                            double nearestDistance = current.Distance;
                            // Only a hand direction lying in plan can be matched by flipping a
                            // hosted instance. A Z component above 1e-5 fails the source.
                            var sourceHand = linkTransform.OfVector(source.HandOrientation).Normalize();
                            if (Math.Abs(sourceHand.Z) > 1e-5) throw new InvalidOperationException("Tilted source openings require separate review.");
                            // sourcePoint becomes the target centre used for alignment. For example, a
                            // position of 50 mm and an elevation of 100 mm add 0.164 ft along the
                            // hand direction and 0.328 ft upward.
                            sourcePoint = nearestInsertionPoint + sourceHand.Multiply(positionMm / 304.8) + XYZ.BasisZ.Multiply(elevationMm / 304.8);

                            if (nearestWall == null ||
                                nearestDistance > maxDistance)
                            {
                                skippedNoLocalWall++;

                                string nearestText;
                                // Infinity is the value FindNearestWallPlanar leaves when no wall
                                // qualified, and it is reported as n/a.
                                if (!double.IsInfinity(nearestDistance))
                                {
                                    // Invariant formatting keeps the decimal point as a dot
                                    // whatever the user's locale.
                                    double nearestMetres =
                                        UnitUtils.ConvertFromInternalUnits(
                                            nearestDistance,
                                            UnitTypeId.Meters);

                                    nearestText =
                                        nearestMetres.ToString(
                                            "0.00",
                                            CultureInfo.InvariantCulture) + " m";
                                }
                                else
                                {
                                    nearestText = "n/a";
                                }

                                AddIssue(issues,
                                    $"Source {source.Id.Value}: " +
                                    $"no local wall within 2 m. " +
                                    $"Nearest = {nearestText}");
                                continue;
                            }

                            // Wall.Width is the wall type's thickness in internal feet. It sets
                            // the default cut depth and the rear void extension of newly created
                            // types.
                            double wallThicknessInternal = nearestWall.Width;

                            if (wallThicknessInternal <= 0)
                            {
                                throw new InvalidOperationException(
                                    $"Host wall {nearestWall.Id.Value} " +
                                    "has an invalid thickness.");
                            }

                            // The millimetre values only feed the type key and the type name. The
                            // placement itself uses the feet values.
                            double widthMm = ToMillimetres(openingWidth);
                            double heightMm = ToMillimetres(openingHeight);
                            double wallMm = ToMillimetres(wallThicknessInternal);

                            // Each source gets its own sub-transaction inside the outer one.
                            // Disposing it without a commit rolls it back, so a throw anywhere up
                            // to its commit undoes only this source's duplicated type, instance, metadata
                            // and tag. The catch below then counts it as failed.
                            using var typeTransaction =
                                new SubTransaction(activeDocument);

                            typeTransaction.Start();

                            // The cut depth depends on the policy. "Source parameter" reads the
                            // source through the map. "Selected Structure layer" converts the
                            // rule's layer thickness, so 215 mm becomes 215 / 304.8 ≈ 0.7054 ft.
                            // Any other policy uses the full wall thickness.
                            double cutDepthInternal = review.Map.DepthPolicy == "Source parameter" ? review.Map.SourceDepth.Read(source) : review.Map.DepthPolicy == "Selected Structure layer" ? rule.Layer.Mm / 304.8 : wallThicknessInternal;
                            // The key joins the rounded millimetre sizes, the round-trip ("R")
                            // feet sizes, the master type id, the reveal and the cut depth. Two
                            // sources share a cached type only when every part matches.
                            string geometryKey = CreateTypeKey(widthMm, heightMm, wallMm) + "|" + openingWidth.ToString("R", CultureInfo.InvariantCulture) + "|" + openingHeight.ToString("R", CultureInfo.InvariantCulture) + "|" + masterSymbol.Id.Value + "|" + ProRules.Mm(allow.Reveal) + "|" + cutDepthInternal.ToString("R", CultureInfo.InvariantCulture);
                            // The name is coarser than the key because its sizes are rounded. That
                            // is why the type found by name below must still pass the depth
                            // check.
                            string typeName = ProRules.TypeName(masterSymbol.Name, widthMm, heightMm, wallMm, allow.Reveal) + "_D" + ProRules.Mm(cutDepthInternal*304.8);

                            bool reusedType = false;
                            // The cache is tried first. On a miss, a same-named type in the
                            // master's family is reused. Only when neither is found is a new type
                            // duplicated.
                            if (!generatedTypesByGeometry.TryGetValue(geometryKey, out var targetSymbol) || !targetSymbol.IsValidObject)
                            {
                                targetSymbol = FindExistingType(activeDocument, masterSymbol, typeName);
                                if (targetSymbol != null)
                                {
                                    reusedType = true;
                                    // The expected value is the cut depth when the mapped target
                                    // depth is this parameter, and otherwise the wall thickness. A
                                    // mismatch above 1e-7 ft fails the source rather than changing
                                    // a type that other instances may use.
                                    Parameter existingDepth = targetSymbol.LookupParameter("Void extension to rear");
                                    if (existingDepth != null && existingDepth.HasValue &&
                                        Math.Abs(existingDepth.AsDouble() - (review.Map.TargetDepth?.Name == "Void extension to rear" ? cutDepthInternal : wallThicknessInternal)) > 1e-7)
                                        throw new InvalidOperationException("Existing generated type has a different cut depth. It was left unchanged.");
                                }
                                else
                                {
                                    // The new type is created inside this source's
                                    // sub-transaction, so a later failure for the same source also
                                    // removes the type.
                                    targetSymbol = CreateSizedType(masterSymbol, typeName, wallThicknessInternal, issues);
                                    if (targetSymbol == null) throw new InvalidOperationException("Could not create target type: " + typeName);
                                }
                            }
                            else
                            {
                                reusedType = true;
                            }
                            // A family type must be active before instances of it can be created.
                            // The Regenerate call applies the activation before NewFamilyInstance.
                            if (!targetSymbol.IsActive)
                            {
                                targetSymbol.Activate();
                                activeDocument.Regenerate();
                            }

                            // The host wall's LevelId supplies the level for the hosted placement.
                            // A wall without a valid level fails the source.
                            Level baseLevel =
                                activeDocument.GetElement(nearestWall.LevelId)
                                as Level;

                            if (baseLevel == null)
                            {
                                throw new InvalidOperationException(
                                    "The host wall has no valid base level.");
                            }

                            // Passing the wall as host places the instance at the projected point
                            // on the wall line. The Regenerate call that follows makes its
                            // parameters and orientation current before they are read or copied.
                            var generatedInstance =
                                activeDocument.Create.NewFamilyInstance(
                                    nearestInsertionPoint,
                                    targetSymbol,
                                    nearestWall,
                                    baseLevel,
                                    StructuralType.NonStructural);

                            activeDocument.Regenerate();

                            // Same-named parameters are copied before ProPlacement.Apply, so the
                            // mapped sizes and depth are written last and take precedence over
                            // anything copied.
                            CopyOtherCompatibleInstanceParameters(source, generatedInstance);

                            ProPlacement.Apply(generatedInstance, review.Map, review.SelectedStud(masterSymbol.Name), openingWidth, openingHeight, cutDepthInternal, allow, reusedType);
                            activeDocument.Regenerate();
                            // Flipping can move the instance's geometry. The orientation is
                            // therefore matched before the size check and the centre
                            // alignment, and alignment runs last.
                            TryAlignFacing(generatedInstance, source, linkTransform, activeDocument);
                            activeDocument.Regenerate();
                            // A difference above 1e-7 ft between a mapped target parameter and the
                            // requested size throws. The sub-transaction then rolls back, and the
                            // source counts as failed.
                            if (Math.Abs(review.Map.TargetWidth.Get(generatedInstance).AsDouble() - openingWidth) > 1e-7 || Math.Abs(review.Map.TargetHeight.Get(generatedInstance).AsDouble() - openingHeight) > 1e-7) throw new InvalidOperationException("Mapped opening dimensions did not transfer exactly.");
                            // Alignment comes after the flips and the size check because both can
                            // change where the geometry centre sits.
                            FamilyGeometryCenter.Align(activeDocument, generatedInstance, sourcePoint);
                            ProMetadata.Write(generatedInstance, source, currentSourceKey, review.Map, rule, allow);
                            // The tracking tag marks this instance so that later runs find its key
                            // and skip the source.
                            FamilyBatch.Tag(generatedInstance, tracking);

                            // A commit that does not return Committed throws into the catch below.
                            // Disposing the uncommitted sub-transaction then rolls this source
                            // back.
                            if (typeTransaction.Commit() !=
                                TransactionStatus.Committed)
                            {
                                throw new InvalidOperationException(
                                    "Revit did not commit the placement.");
                            }

                            // The key and the cached type are only recorded after a successful
                            // commit, so a failed attempt leaves neither behind.
                            alreadyTracked.Add(tracking);
                            if (reusedType) generatedTypesReused++; else generatedTypesCreated++;
                            generatedTypesByGeometry[geometryKey] = targetSymbol;
                            created++;
                        }
                        catch (Exception placementException)
                        {
                            // A failure in one source is counted and listed, and the loop
                            // continues with the next source.
                            failed++;
                            AddIssue(
                                issues,
                                $"Source {source.Id.Value}: " +
                                placementException.Message);
                        }
                    }

                    // A rejected outer commit discards the whole run. The general catch then shows
                    // the collected failure messages, and permit.Complete is never called.
                    if (transaction.Commit() != TransactionStatus.Committed)
                        throw new InvalidOperationException(
                            "Revit rejected the exchange. All changes in this run were rolled back.\n" +
                            string.Join("\n", diagnostics.Errors));

                    // Only placements that survived the outer commit are reported to the permit.
                    permit.Complete(created);
                }

                // Every counter above appears in the summary, together with the active parameter
                // mapping taken from the review.
                string summary =
                    $"ELVENEX Pro — BWIC Exchange\n\n" +
                    $"Source family: {sourceFamily}\n" +
                    $"Source instances: {sourceInstances.Count}\n" +
                    $"Created: {created}\n" +
                    $"Already tracked: {skippedAlreadyTracked}\n" +

        $"Skipped by wall rule: {skippedUnmapped}\n" +
                    $"Unsupported/no local host: {skippedNoLocalWall}\n" +
                    $"No measurable source centre: {skippedNoSourceCentre}\n" +
                    $"No usable opening width/height: {skippedNoOpeningWidth}\n" +
                    $"Failed: {failed}\n" +
                    $"New types: {generatedTypesCreated} / reused types: {generatedTypesReused}\n\n" +
                    $"PARAMETER MAPPING\n{review.Map.SourceWidth} → {review.Map.TargetWidth}\n{review.Map.SourceHeight} → {review.Map.TargetHeight}\nDepth: {review.Map.DepthPolicy} → {review.Map.TargetDepth?.ToString() ?? "not transferred"}\n\nC Stud suggestions use only the selected Structure layer; finish/lining is excluded. Opening allowances and family reveal are separate. Source instances are retained. This is not synchronisation.\n\n" +
                    $"Generated type fields: seed/configuration + OW / OH / WT / RV / D (mm). Review the result in plan, section and 3D. Export CSV for dimensions and source/mapping metadata.";

                // AddIssue caps the list at 40, so only the first issues are shown even when the
                // counters are higher.
                if (issues.Count > 0) summary += "\n\nFIRST ISSUES:\n" + string.Join("\n", issues);
                // A caller-supplied report receives the text instead of the result dialog.
                if (report != null) report(summary); else TaskDialog.Show("ELVENEX Pro — BWIC Exchange - Result", summary);

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Pressing Esc during the pick lands here, so the command ends without an error
                // message.
                return Result.Cancelled;
            }
            catch (Exception exception)
            {
                // Setting message lets Revit show the error text for a Failed result, in addition
                // to the dialog shown here.
                message = exception.Message;
                TaskDialog.Show("ELVENEX Pro — BWIC Exchange - Error", exception.Message);
                return Result.Failed;
            }
        }


        /// <summary>
        /// Returns true only for types whose family is one-level-based hosted. A type with a null
        /// symbol or a null family is rejected.
        /// </summary>
        private static bool IsHostedCandidate(FamilySymbol symbol)
        {
            if (symbol?.Family == null)
                return false;

            return symbol.Family.FamilyPlacementType ==
                   FamilyPlacementType.OneLevelBasedHosted;
        }

        /// <summary>
        /// Shows a modal WinForms list of the given types and returns the chosen one. It returns
        /// null after a notice when the list is null or empty, and null when the user cancels. The
        /// first entry is preselected.
        /// </summary>
        private static FamilySymbol ChooseMasterSymbol(List<FamilySymbol> symbols)
        {
            if (symbols == null || symbols.Count == 0)
            {
                TaskDialog.Show("BWIC Exchange",
                    "No compatible wall-hosted family types were found in the active project.\n\n" +
                    "Load your local BWIC master family first.");
                return null;
            }

            using (var form = new System.Windows.Forms.Form())
            using (var combo = new System.Windows.Forms.ComboBox())
            using (var okButton = new Button())
            using (var cancelButton = new Button())
            using (var prompt = new Label())
            {
                form.Text = "ELVENEX Pro — BWIC Exchange - Select local master family";
                form.Width = 760;
                form.Height = 200;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;

                prompt.Text = "Select the LOCAL BWIC master family. New types will be generated automatically.";
                prompt.Left = 12;
                prompt.Top = 12;
                prompt.Width = 710;
                prompt.Height = 34;

                combo.Left = 12;
                combo.Top = 55;
                combo.Width = 710;
                combo.DropDownStyle = ComboBoxStyle.DropDownList;

                foreach (var symbol in symbols)
                {
                    combo.Items.Add(new SymbolChoice(symbol));
                }
                // Selecting index 0 is safe to rely on because an empty list returned earlier.
                combo.SelectedIndex = 0;

                okButton.Text = "Use as master";
                okButton.Left = 465;
                okButton.Top = 105;
                okButton.Width = 125;
                okButton.DialogResult = DialogResult.OK;

                cancelButton.Text = "Cancel";
                cancelButton.Left = 600;
                cancelButton.Top = 105;
                cancelButton.Width = 125;
                cancelButton.DialogResult = DialogResult.Cancel;

                form.Controls.Add(prompt);
                form.Controls.Add(combo);
                form.Controls.Add(okButton);
                form.Controls.Add(cancelButton);
                // Enter confirms and Esc cancels, through the accept and cancel buttons.
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                DialogResult result = form.ShowDialog();

                if (result != DialogResult.OK)
                    return null;

                // The combo holds SymbolChoice wrappers, so the selected item is unwrapped to its
                // FamilySymbol.
                return (combo.SelectedItem as SymbolChoice)?.Symbol;
            }
        }

        /// <summary>
        /// Tries every name on the instance before any name on its type. An instance value under a
        /// later name therefore wins over a type value under an earlier one. For example, an
        /// instance "Thickness" beats a type "Depth". The second out value records which level and
        /// name matched, or "not found".
        /// </summary>
        private static bool TryGetLengthFromInstanceOrType(
            FamilyInstance instance,
            IEnumerable<string> parameterNames,
            out double value,
            out string parameterFound)
        {
            value = 0;
            parameterFound = "not found";

            if (instance == null)
                return false;

            foreach (var name in parameterNames)
            {
                if (TryReadLength(instance.LookupParameter(name), out value))
                {
                    parameterFound = "INSTANCE: " + name;
                    return true;
                }
            }

            var type = instance.Symbol;

            if (type != null)
            {
                foreach (var name in parameterNames)
                {
                    if (TryReadLength(type.LookupParameter(name), out value))
                    {
                        parameterFound = "TYPE: " + name;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A value counts only if it is stored as Double and is greater than 1e-7. Zero, negative
        /// and non-numeric parameters, and any exception while reading, return false.
        /// </summary>
        private static bool TryReadLength(Parameter parameter, out double value)
        {
            value = 0;

            if (parameter == null)
                return false;

            if (parameter.StorageType != StorageType.Double)
                return false;

            try
            {
                value = parameter.AsDouble();
                return value > 0.0000001;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first type in the master's family whose name matches case-insensitively. The
        /// match is by family id, so types of other families with the same name are ignored.
        /// </summary>
        private static FamilySymbol FindExistingType(
            Document document,
            FamilySymbol masterSymbol,
            string typeName)
        {
            if (document == null || masterSymbol?.Family == null)
                return null;

            long familyId = masterSymbol.Family.Id.Value;

            return new FilteredElementCollector(document)
                .OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>()
                .FirstOrDefault(symbol =>
                    symbol.Family != null &&
                    symbol.Family.Id.Value == familyId &&
                    string.Equals(
                        symbol.Name,
                        typeName,
                        StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Duplicates the master type under the new name and sets its rear void extension to the
        /// full wall thickness. A missing or unwritable parameter only adds an issue, and the new
        /// type is still returned.
        /// </summary>
        private static FamilySymbol CreateSizedType(
            FamilySymbol masterSymbol,
            string typeName,
            double wallThickness,
            List<string> issues)
        {
            var symbol = masterSymbol.Duplicate(typeName) as FamilySymbol;
            if (symbol == null) return null;
            SetTypeLengthParameter(symbol, "Void extension to rear", wallThickness, issues);
            return symbol;
        }

        /// <summary>
        /// Checks run in order: null symbol, parameter not found, read-only, not Double storage.
        /// Each failure after the first adds an issue and returns false. An exception from Set is
        /// turned into an issue instead of propagating.
        /// </summary>
        private static bool SetTypeLengthParameter(
            FamilySymbol symbol,
            string parameterName,
            double value,
            List<string> issues)
        {
            if (symbol == null) return false;

            Parameter parameter = symbol.LookupParameter(parameterName);

            if (parameter == null)
            {
                AddIssue(issues,
                    $"TYPE '{symbol.Name}': " +
                    $"parameter '{parameterName}' not found.");
                return false;
            }

            if (parameter.IsReadOnly)
            {
                AddIssue(issues,
                    $"TYPE '{symbol.Name}': " +
                    $"parameter '{parameterName}' is read-only.");
                return false;
            }

            if (parameter.StorageType != StorageType.Double)
            {
                AddIssue(issues,
                    $"TYPE '{symbol.Name}': " +
                    $"'{parameterName}' is not a Length parameter.");
                return false;
            }

            try
            {
                parameter.Set(value);
                return true;
            }
            catch (Exception exc)
            {
                AddIssue(issues,
                    $"TYPE '{symbol.Name}': " +
                    $"could not set '{parameterName}'. " +
                    exc.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the same checks and issue reporting as SetTypeLengthParameter, but to an
        /// instance parameter, and names the element id in each message.
        /// </summary>
        private static bool SetInstanceLengthParameter(
            FamilyInstance instance,
            string parameterName,
            double value,
            List<string> issues)
        {
            if (instance == null) return false;

            Parameter parameter = instance.LookupParameter(parameterName);

            if (parameter == null)
            {
                AddIssue(issues,
                    $"Element {instance.Id.Value}: " +
                    $"INSTANCE parameter '{parameterName}' not found.");
                return false;
            }

            if (parameter.IsReadOnly)
            {
                AddIssue(issues,
                    $"Element {instance.Id.Value}: " +
                    $"'{parameterName}' is read-only.");
                return false;
            }

            if (parameter.StorageType != StorageType.Double)
            {
                AddIssue(issues,
                    $"Element {instance.Id.Value}: " +
                    $"'{parameterName}' is not a Length parameter.");
                return false;
            }

            try
            {
                parameter.Set(value);
                return true;
            }
            catch (Exception exc)
            {
                AddIssue(issues,
                    $"Element {instance.Id.Value}: " +
                    $"could not set '{parameterName}'. " +
                    exc.Message);
                return false;
            }
        }

        /// <summary>
        /// Each size is rounded to 0.1 mm and written with invariant culture. For example, 999.96,
        /// 1050 and 215 give "1000.0|1050.0|215.0".
        /// </summary>
        private static string CreateTypeKey(
            double widthMm,
            double heightMm,
            double wallMm)
        {
            return
                Math.Round(widthMm, 1).ToString(
                    "0.0",
                    CultureInfo.InvariantCulture) + "|" +
                Math.Round(heightMm, 1).ToString(
                    "0.0",
                    CultureInfo.InvariantCulture) + "|" +
                Math.Round(wallMm, 1).ToString(
                    "0.0",
                    CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Delegates entirely to TypeNaming.Create with the seed name and the three millimetre
        /// sizes.
        /// </summary>
        private static string CreateTypeName(
            string seedName,
            double widthMm,
            double heightMm,
            double wallMm)
        {
            return TypeNaming.Create(seedName, widthMm, heightMm, wallMm);
        }

        /// <summary>
        /// Rounds to one decimal and drops the decimal when the result is whole. For example,
        /// 999.97 becomes 1000.0 and prints "1000", while 1000.26 prints "1000.3".
        /// </summary>
        internal static string FormatMm(double value)
        {
            double rounded = Math.Round(value, 1);

            if (Math.Abs(rounded - Math.Round(rounded)) < 0.001)
            {
                return Math.Round(rounded).ToString(
                    "0",
                    CultureInfo.InvariantCulture);
            }

            return rounded.ToString(
                "0.0",
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts Revit internal feet to millimetres. For example, 0.7054 ft is about 215 mm.
        /// </summary>
        private static double ToMillimetres(double internalValue)
        {
            return UnitUtils.ConvertFromInternalUnits(
                internalValue,
                UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Returns the instance's location point, or null for an instance located by a curve or by
        /// nothing.
        /// </summary>
        private static XYZ GetInsertionPoint(
            FamilyInstance instance)
        {
            if (instance.Location is LocationPoint locationPoint)
            {
                return locationPoint.Point;
            }

            return null;
        }

        /// <summary>
        /// For each wall, the point is dropped to the height of its location curve and projected
        /// onto that curve. The wall is skipped unless the original point's Z lies within its
        /// bounding box plus or minus 1 mm, and its plan normal is within 1° of the source facing
        /// in either direction. The plan distance to the projection then decides the winner. With
        /// no qualifying wall, the method returns null and leaves bestDistance at positive
        /// infinity.
        /// </summary>
        internal static Wall FindNearestWallPlanar(IEnumerable<Wall> walls, XYZ point, XYZ sourceFacing, out XYZ insertionPoint, out double bestDistance)
        {
            Wall nearestWall = null;
            insertionPoint = null;
            bestDistance = double.PositiveInfinity;

            foreach (var wall in walls)
            {
                if (!(wall.Location is LocationCurve locationCurve)) continue;
                Curve curve = locationCurve.Curve; if (curve == null) continue;
                // The curve's start height puts the projected point in the curve's own plane. If
                // reading the end point throws, the method falls back to the source height.
                double z; try { z = curve.GetEndPoint(0).Z; } catch { z = point.Z; }
                var planarPoint = new XYZ(point.X, point.Y, z);
                IntersectionResult projection = curve.Project(planarPoint); if (projection == null) continue;
                XYZ candidate = projection.XYZPoint;
                BoundingBoxXYZ bounds = wall.get_BoundingBox(null); double tol = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Millimeters);
                if (bounds == null || point.Z < bounds.Min.Z - tol || point.Z > bounds.Max.Z + tol) continue;
                // (-y, x) rotates the tangent 90° in plan, which gives the wall normal. Using the
                // absolute dot product accepts a source facing either side. For a wall along X, a
                // facing of (0, -1, 0) passes, while a facing about 2.9° off, such as (0.05, 1,
                // 0), gives about 0.99875, which is below cos 1° ≈ 0.99985, so the wall is
                // skipped.
                var derivative = curve.ComputeDerivatives(projection.Parameter, false).BasisX; var normal = new XYZ(-derivative.Y, derivative.X, 0); var src = new XYZ(sourceFacing.X, sourceFacing.Y, 0); if (normal.GetLength() < 1e-8 || src.GetLength() < 1e-8) continue; if (Math.Abs(normal.Normalize().DotProduct(src.Normalize())) < Math.Cos(1.0 * Math.PI / 180.0)) continue;
                double dx = candidate.X - point.X;
                double dy = candidate.Y - point.Y;
                // Only X and Y enter the distance, so height differences within the wall's
                // vertical extent do not affect the choice.
                double planarDistance = Math.Sqrt((dx * dx) + (dy * dy));
                // The strict comparison keeps the first wall met when two walls are at equal
                // distance.
                if (planarDistance < bestDistance)
                {
                    bestDistance = planarDistance;
                    nearestWall = wall;
                    insertionPoint = new XYZ(candidate.X, candidate.Y, point.Z);
                }
            }
            return nearestWall;
        }

        /// <summary>
        /// Copies values from the source to target parameters that share a name and storage type.
        /// Built-in, read-only and definition-less target parameters are skipped, as are the five
        /// sizing names, so that sizes come only from the mapping. Parameters stored as ElementId
        /// have no case in the switch and are not copied. A null source string is not written, and
        /// a failing Set is ignored for that parameter only.
        /// </summary>
        private static void CopyOtherCompatibleInstanceParameters(
            FamilyInstance source,
            FamilyInstance target)
        {
            foreach (Parameter targetParameter in target.Parameters)
            {
                if (targetParameter == null)
                    continue;

                // Built-in Revit parameters have negative ids, so only family and shared
                // parameters are considered.
                if (targetParameter.Id.Value < 0)
                    continue;

                if (targetParameter.IsReadOnly)
                    continue;

                if (targetParameter.Definition == null)
                    continue;

                string name = targetParameter.Definition.Name;

                if (string.Equals(name, "BWIC_SO_Width", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "BWIC_SO_Height", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "BWIC_Wall_Thickness", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Structural Opening Width", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Structural Opening Height", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Parameter sourceParameter =
                    source.LookupParameter(name);

                if (sourceParameter == null)
                    continue;

                if (sourceParameter.StorageType !=
                    targetParameter.StorageType)
                    continue;

                try
                {
                    switch (targetParameter.StorageType)
                    {
                        case StorageType.String:
                            string value =
                                sourceParameter.AsString();

                            if (value != null)
                                targetParameter.Set(value);

                            break;

                        case StorageType.Integer:
                            targetParameter.Set(
                                sourceParameter.AsInteger());

                            break;

                        case StorageType.Double:
                            targetParameter.Set(
                                sourceParameter.AsDouble());

                            break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Both facings are flattened to plan and must be within 1° of parallel, in either
        /// direction. An opposite facing is fixed by flipFacing, and an opposite hand direction is
        /// then fixed by flipHand, with a regeneration after each flip. A final check requires both
        /// directions within 1° of the source. Every failure throws, which the caller's
        /// sub-transaction rolls back.
        /// </summary>
        internal static void TryAlignFacing(FamilyInstance target, FamilyInstance source,
Transform linkTransform, Document document)
        {
            XYZ sourceFacing = linkTransform.OfVector(source.FacingOrientation);
            sourceFacing = new XYZ(
                sourceFacing.X,
                sourceFacing.Y,
                0).Normalize();

            XYZ targetFacing = target.FacingOrientation;
            targetFacing = new XYZ(
                targetFacing.X,
                targetFacing.Y,
                0).Normalize();

            double dot = targetFacing.DotProduct(sourceFacing);
            if (Math.Abs(dot) < Math.Cos(1.0 * Math.PI / 180.0))
                throw new InvalidOperationException("The selected host wall is not parallel to the source opening. Placement was cancelled.");
            // A negative dot product means the facings are opposite, for example -1 for exact
            // opposites, so a single facing flip is enough.
            if (dot < 0)
            {
                if (!target.CanFlipFacing || !target.flipFacing())
                    throw new InvalidOperationException("The target family cannot match the source facing direction.");
                document.Regenerate();
            }

            XYZ sourceHand = linkTransform.OfVector(source.HandOrientation);

            // Only the sign of the product is tested here, so the hand vector does not need to be
            // normalised for this step.
            if (target.HandOrientation.DotProduct(sourceHand) < 0)
            {
                if (!target.CanFlipHand || !target.flipHand())
                    throw new InvalidOperationException("The target family cannot match the source hand direction.");
                document.Regenerate();
            }
            // The final check compares the target's actual directions after both flips with the
            // transformed source directions.
            if (target.FacingOrientation.DotProduct(sourceFacing) < Math.Cos(1.0 * Math.PI / 180.0) || target.HandOrientation.DotProduct(sourceHand.Normalize()) < Math.Cos(1.0 * Math.PI / 180.0)) throw new InvalidOperationException("The target family orientation could not be matched. Placement was cancelled.");
        }

        /// <summary>
        /// Moves the instance by the difference between the expected point and its location point
        /// when they are more than 0.5 mm apart, then measures again. It throws if the instance has
        /// no point location, or if more than 0.5 mm of error remains, with the residual reported
        /// in millimetres.
        /// </summary>
        private static void EnsureInsertionPosition(
            Document document,
            FamilyInstance target,
            XYZ expected)
        {
            double tol =
                UnitUtils.ConvertToInternalUnits(
                    0.5,
                    UnitTypeId.Millimeters);

            if (!(target.Location is LocationPoint loc))
            {
                throw new InvalidOperationException(
                    "The created family has no insertion point.");
            }

            XYZ delta = expected - loc.Point;

            if (delta.GetLength() > tol)
            {
                ElementTransformUtils.MoveElement(
                    document,
                    target.Id,
                    delta);

                document.Regenerate();
            }

            if (!(target.Location is LocationPoint finalLoc))
            {
                throw new InvalidOperationException(
                    "The created family lost its insertion point.");
            }

            double remaining = finalLoc.Point.DistanceTo(expected);

            if (remaining > tol)
            {
                throw new InvalidOperationException(
                    "Revit could not preserve the requested insertion position. " +
                    "Residual error: " +
                    UnitUtils.ConvertFromInternalUnits(
                        remaining,
                        UnitTypeId.Millimeters)
                        .ToString(
                            "0.###",
                            CultureInfo.InvariantCulture) +
                    " mm. Placement was cancelled.");
            }
        }

        /// <summary>
        /// Wraps a family type so the combo box lists it as "Family : Type" through ToString.
        /// </summary>
        private sealed class SymbolChoice
        {
            public FamilySymbol Symbol { get; }

            public SymbolChoice(FamilySymbol symbol)
            {
                Symbol = symbol;
            }

            public override string ToString()
            {
                return
                    Symbol.FamilyName +
                    " : " +
                    Symbol.Name;
            }
        }

        /// <summary>
        /// A null list is ignored, and issues beyond the fortieth are dropped. The counters in the
        /// summary still include the dropped issues.
        /// </summary>
        private static void AddIssue(
            List<string> issues,
            string issue)
        {
            if (issues == null)
                return;

            if (issues.Count < 40)
                issues.Add(issue);
        }
    }
}
