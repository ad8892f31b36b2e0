/*
 * Copies a family type from a linked model into the host model and places instances of it, reusing
 * earlier copies only when they carry a matching tracking key. Keys are stored in FamilyBatch's
 * tracking schema under the SourceKey field. A type key joins the source project's UniqueId to the
 * source type's UniqueId. GetOriginalSymbol returns a host type already tagged with the key,
 * refuses when a same-named host type is untagged or tagged from elsewhere, then copies the type
 * with OriginalDependencyResolver vetoing clashes and tags what the copy brought in. Place builds
 * the instance on a wall and copies values and alignment from the linked source.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace Torvino.BWICExchange
{
    /// <summary>
    /// Revit calls this during CopyElements when copied type names clash with types already in the
    /// host.
    /// </summary>
    internal sealed class OriginalDependencyResolver : IDuplicateTypeNamesHandler
    {
        private readonly System.Collections.Generic.HashSet<string> verifiedTypeKeys;
        internal bool RefusedFamily{get;private set;}
        internal OriginalDependencyResolver(System.Collections.Generic.HashSet<string> keys){verifiedTypeKeys=keys;}
        public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
        {
            var schema=FamilyBatch.TrackingSchema();
            foreach(ElementId id in args.GetTypeIds())
            {
                var type=args.Document.GetElement(id) as FamilySymbol;
                if(type==null)continue;
                var entity=type.GetEntity(schema);
                // An invalid entity means an untagged type. A key outside the verified set means a
                // definition from another source.
                if(!entity.IsValid()||!verifiedTypeKeys.Contains(entity.Get<string>(schema.GetField("SourceKey"))))
                {
                    RefusedFamily=true;
                    // Aborting makes CopyElements throw OperationCanceledException, which
                    // GetOriginalSymbol catches and turns into its own message using
                    // RefusedFamily.
                    return DuplicateTypeAction.Abort;
                }
            }
            // Reached only when every clashing type carries a verified key, so the host copies are
            // treated as the same definition.
            return DuplicateTypeAction.UseDestinationTypes;
        }
    }
    internal static class OriginalFamilyImport
    {
        /// <summary>
        /// For example, link "12" and source "34" give "ORIGINAL|12|34".
        /// </summary>
        internal static string InstanceKey(string linkId,string sourceId){return "ORIGINAL|"+linkId+"|"+sourceId;}
        /// <summary>
        /// Including the project's UniqueId keeps the same type taken from two different models
        /// under different keys.
        /// </summary>
        private static string TypeKey(FamilySymbol source){return "ORIGINALTYPE|"+source.Document.ProjectInformation.UniqueId+"|"+source.UniqueId;}
        internal static FamilySymbol GetOriginalSymbol(Document host,FamilySymbol source)
        {
            var schema=FamilyBatch.TrackingSchema();
            string key=TypeKey(source);
            // Collected before the copy so that later steps can tell newly copied types from
            // existing ones.
            var existing=new FilteredElementCollector(host).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            foreach(var candidate in existing)
            {
                var entity=candidate.GetEntity(schema);
                // A host type already tagged with this key is returned without copying.
                if(entity.IsValid()&&entity.Get<string>(schema.GetField("SourceKey"))==key)return candidate;
            }

            // The keys of every type in the source model, the shared nested families that come with
            // the family included. Host types with these tags count as the same definition.
            var sourceTypes=new FilteredElementCollector(source.Document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            var verified=new System.Collections.Generic.HashSet<string>(sourceTypes.Select(TypeKey));
            // Family names are compared ignoring case. Any same-named host type that is untagged
            // or carries a foreign key stops the import.
            foreach(var candidate in existing.Where(s=>string.Equals(s.FamilyName,source.FamilyName,System.StringComparison.OrdinalIgnoreCase)))
            {
                var entity=candidate.GetEntity(schema);
                if(!entity.IsValid()||!verified.Contains(entity.Get<string>(schema.GetField("SourceKey"))))
                    throw new System.InvalidOperationException("A local family named '"+source.FamilyName+"' already exists without a verified original-import identity. Original import will not silently reuse a different definition. Use a clean model or rename the conflicting local family.");
            }

            using(CopyPasteOptions options=new CopyPasteOptions())
            {
                var handler=new OriginalDependencyResolver(verified);
                options.SetDuplicateTypeNamesHandler(handler);
                // Copying the symbol brings its family and any nested families into the host.
                try{ElementTransformUtils.CopyElements(source.Document,new System.Collections.Generic.List<ElementId>{source.Id},host,Transform.Identity,options);}
                catch(Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    if(handler.RefusedFamily)throw new System.InvalidOperationException("An unverified local loadable/nested family conflicts with the original definition. Rename the conflicting local family or use a clean model.");
                    // Cancellations not caused by the resolver are rethrown unchanged.
                    throw;
                }
            }
            host.Regenerate();
            // Matched by exact family name, so the types the copy just created are found here.
            var copied=new FilteredElementCollector(host).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s=>s.FamilyName==source.FamilyName).ToList();
            var sourceByName=source.Family.GetFamilySymbolIds().Select(id=>(FamilySymbol)source.Document.GetElement(id))
                .ToDictionary(s=>s.Name,System.StringComparer.Ordinal);
            // Tags copied types whose names match a source type, so later calls return them in the
            // first pass. Types of nested families that the copy brought in are tagged too, so a
            // later import that brings them again may reuse them.
            foreach(var candidate in copied)
            {
                FamilySymbol matched;
                // Copied types are tagged with the key of the source type of the same name.
                if(sourceByName.TryGetValue(candidate.Name,out matched))FamilyBatch.Tag(candidate,TypeKey(matched));
            }
            // Only types of other families that were not in the host before the copy, such as
            // nested families.
            foreach(var candidate in new FilteredElementCollector(host).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().Where(s=>s.FamilyName!=source.FamilyName&&!existing.Any(e=>e.Id==s.Id)))
            {
                var matched=sourceTypes.FirstOrDefault(s=>s.FamilyName==candidate.FamilyName&&s.Name==candidate.Name);
                if(matched!=null)FamilyBatch.Tag(candidate,TypeKey(matched));
            }
            // Throws if no copied type has the source type's name.
            return copied.FirstOrDefault(s=>s.Name==source.Name)??throw new System.InvalidOperationException("The original family type could not be copied.");
        }
        internal static void CopyInstanceValues(FamilyInstance source,FamilyInstance target)
        {
            // Copies writable parameter values whose storage and data types match. ElementId
            // values are not copied, and neither are null strings.
            foreach(Parameter p in source.Parameters)
            {
                if(!p.HasValue||p.Definition==null)continue;
                // Built-in parameters have negative ids and are skipped, except these two.
                if(p.Id.Value<0&&p.Id.Value!=(int)BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT&&p.Id.Value!=(int)BuiltInParameter.HOST_VOLUME_COMPUTED)continue;
                // Shared parameters are matched by GUID, others by name.
                Parameter q=p.IsShared?target.get_Parameter(p.GUID):target.LookupParameter(p.Definition.Name);
                if(q==null||q.IsReadOnly||q.StorageType!=p.StorageType||!q.Definition.GetDataType().Equals(p.Definition.GetDataType()))continue;
                switch(p.StorageType)
                {
                    case StorageType.Double:q.Set(p.AsDouble());break;
                    case StorageType.Integer:q.Set(p.AsInteger());break;
                    case StorageType.String:if(p.AsString()!=null)q.Set(p.AsString());break;
                }
            }
        }
        internal static FamilyInstance Place(Document host,FamilyInstance source,RevitLinkInstance link,Wall wall,XYZ insertion)
        {
            var type=GetOriginalSymbol(host,source.Symbol);
            // An inactive symbol is activated and regenerated before NewFamilyInstance uses it.
            if(!type.IsActive){type.Activate();host.Regenerate();}
            var level=host.GetElement(wall.LevelId) as Level;
            if(level==null)throw new System.InvalidOperationException("The local wall has no valid base level.");
            // The instance is hosted on the wall and placed at the wall's base level.
            var placed=host.Create.NewFamilyInstance(insertion,type,wall,level,Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            CopyInstanceValues(source,placed);
            // Regenerated so the alignment steps work on geometry that reflects the copied values.
            host.Regenerate();
            ExchangeBwicCommand.TryAlignFacing(placed,source,link.GetTotalTransform(),host);
            // The link's total transform maps the source's geometry centre into host coordinates.
            FamilyGeometryCenter.Align(host,placed,link.GetTotalTransform().OfPoint(FamilyGeometryCenter.Center(source)));
            return placed;
        }
    }
}
