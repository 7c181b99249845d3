/*
 * Looks up item templates by id; All defaults to an empty collection.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Items;

public interface IItemTemplateProvider
{
    bool TryGet(int templateId, out ItemTemplate template);
    IReadOnlyCollection<ItemTemplate> All => Array.Empty<ItemTemplate>();
}
