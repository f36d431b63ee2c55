// Stand-in for nopCommerce (the host): the blog service of Nop.Services.Blogs.

namespace Nop.Services.Blogs
{
    public interface IBlogService
    {
        /// <summary>Gets a blog post by id; null for 0 or a missing post.</summary>
        Task<BlogPost> GetBlogPostByIdAsync(int blogPostId);

        Task InsertBlogPostAsync(BlogPost blogPost);

        Task UpdateBlogPostAsync(BlogPost blogPost);

        /// <summary>Deletes a blog post and its comments.</summary>
        Task DeleteBlogPostAsync(BlogPost blogPost);

        /// <summary>Gets a blog comment by id; null for 0 or a missing comment.</summary>
        Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId);

        Task InsertBlogCommentAsync(BlogComment blogComment);

        Task UpdateBlogCommentAsync(BlogComment blogComment);

        Task DeleteBlogCommentAsync(BlogComment blogComment);
    }

    public class BlogService : IBlogService
    {
        protected readonly IRepository<BlogPost> _blogPostRepository;
        protected readonly IRepository<BlogComment> _blogCommentRepository;

        public BlogService(IRepository<BlogPost> blogPostRepository, IRepository<BlogComment> blogCommentRepository)
        {
            _blogPostRepository = blogPostRepository;
            _blogCommentRepository = blogCommentRepository;
        }

        #region Blog posts

        /// <summary>
        /// nopCommerce asks the repository for a cached read of the post here; this stub passes no
        /// cache key.
        /// </summary>
        public virtual Task<BlogPost> GetBlogPostByIdAsync(int blogPostId) => _blogPostRepository.GetByIdAsync(blogPostId);

        public virtual Task InsertBlogPostAsync(BlogPost blogPost) => _blogPostRepository.InsertAsync(blogPost);

        public virtual Task UpdateBlogPostAsync(BlogPost blogPost) => _blogPostRepository.UpdateAsync(blogPost);

        public virtual async Task DeleteBlogPostAsync(BlogPost blogPost)
        {
            ArgumentNullException.ThrowIfNull(blogPost);

            await _blogCommentRepository.DeleteAsync(comment => comment.BlogPostId == blogPost.Id);
            await _blogPostRepository.DeleteAsync(blogPost);
        }

        #endregion

        #region Blog comments

        /// <summary>
        /// nopCommerce reads the comment through the entity cache here; this stub passes no cache
        /// key.
        /// </summary>
        public virtual Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId) => _blogCommentRepository.GetByIdAsync(blogCommentId);

        public virtual Task InsertBlogCommentAsync(BlogComment blogComment) => _blogCommentRepository.InsertAsync(blogComment);

        public virtual Task UpdateBlogCommentAsync(BlogComment blogComment) => _blogCommentRepository.UpdateAsync(blogComment);

        public virtual Task DeleteBlogCommentAsync(BlogComment blogComment) => _blogCommentRepository.DeleteAsync(blogComment);

        #endregion
    }
}
