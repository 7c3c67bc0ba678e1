/*
 * Stores all template definitions as one indented JSON document in the application's data folder.
 * Every operation reads the whole file, and the modifying ones write it all back. There is no
 * in-memory cache, so each call sees the latest saved state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using tab2bill.Helpers;
using tab2bill.Models.MasterData;

namespace tab2bill.Services
{
    public class TemplateDefinitionService
    {
        private readonly string _filePath;

        public TemplateDefinitionService()
        {
            string root = AppPaths.GetDataRoot();

            _filePath = Path.Combine(root, "templates.v2.json");
        }

        public TemplateRepositoryModel Load()
        {
            // A missing file is created with an empty repository, so later reads find it.
            if (!File.Exists(_filePath))
            {
                var empty = new TemplateRepositoryModel();
                Save(empty);
                return empty;
            }

            string json = File.ReadAllText(_filePath);
            // A JSON literal null deserializes to null and is replaced by an empty repository.
            return JsonSerializer.Deserialize<TemplateRepositoryModel>(json) ?? new TemplateRepositoryModel();
        }

        public void Save(TemplateRepositoryModel model)
        {
            string json = JsonSerializer.Serialize(model, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            File.WriteAllText(_filePath, json);
        }

        public TemplateDefinitionModel? GetById(Guid id)
        {
            return Load().Templates.FirstOrDefault(x => x.Id == id);
        }

        public void SaveTemplate(TemplateDefinitionModel template)
        {
            var repo = Load();
            var existing = repo.Templates.FirstOrDefault(x => x.Id == template.Id);

            if (existing == null)
            {
                repo.Templates.Add(template);
            }
            else
            {
                // Replacing at the same index keeps the template's position in the list.
                int index = repo.Templates.IndexOf(existing);
                repo.Templates[index] = template;
            }

            Save(repo);
        }

        public void DeleteTemplate(Guid templateId)
        {
            var repo = Load();
            repo.Templates.RemoveAll(x => x.Id == templateId);

            // Children of the deleted template are detached so none keeps pointing at a removed
            // parent; they then resolve as roots.
            foreach (var child in repo.Templates.Where(x => x.ParentTemplateId == templateId))
                child.ParentTemplateId = null;

            Save(repo);
        }
    }
}
