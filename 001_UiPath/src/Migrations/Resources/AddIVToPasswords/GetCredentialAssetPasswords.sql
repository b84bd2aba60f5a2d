SELECT AssetValues.Id, AssetValues.[Value]
FROM AssetValues INNER JOIN Assets ON Assets.Id = AssetValues.AssetId
WHERE Assets.ValueType = 5 AND AssetValues.[Value] IS NOT NULL
